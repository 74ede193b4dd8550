/*
 * Turns dial and button input into edits of the selected shapes' ShapeDialProfile. It covers
 * Coxeter matrices and presets, honeycomb windows, SDF slices, SDF authoring and polytope slice
 * sources. Public setters and cyclers work out the new value from the currently selected profile,
 * then pass a mutate delegate and a message delegate to one of the SetSelected...Profile appliers.
 * Each applier checks that the shape type supports the control, keeps runtime scale in the
 * profile, runs the mutation and sanitizes the profile. It then copies the results into the
 * manager's default or live fields, rebuilds and refreshes the shape, and publishes a status
 * message on GameEventBus. Honeycomb edits go to every selected honeycomb shape and then sync
 * physics once, while the other appliers work on the current shape alone.
 */
using System;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// The six locals receive the out values of GetSelectedFiniteCoxeterMatrix by position. The
    /// fourth value is replaced with value, and the fifth and sixth values return unchanged to the
    /// fifth and sixth argument slots of SetSelectedFiniteCoxeterMatrixProfile.
    /// </summary>
    public void SetGeneralCoxeterM12(int value)
    {
        int m01;
        int m02;
        int m03;
        int m23;
        int m13;
        int m12;

        GetSelectedFiniteCoxeterMatrix(
            out m01,
            out m02,
            out m03,
            out m23,
            out m13,
            out m12);
        SetSelectedFiniteCoxeterMatrixProfile(m01, m02, m03, value, m13, m12);
    }

    /// <summary>
    /// Replaces the fifth (m13) entry of the selected matrix and writes back the other five entries
    /// as they were read.
    /// </summary>
    public void SetFiniteCoxeterM13(int value)
    {
        int m01;
        int m02;
        int m03;
        int m12;
        int m13;
        int m23;

        GetSelectedFiniteCoxeterMatrix(
            out m01,
            out m02,
            out m03,
            out m12,
            out m13,
            out m23);
        SetSelectedFiniteCoxeterMatrixProfile(m01, m02, m03, m12, value, m23);
    }

    /// <summary>
    /// Slider overload. Mathf.RoundToInt rounds halves to the even integer, so 2.5 becomes 2 and
    /// 3.5 becomes 4.
    /// </summary>
    public void SetGeneralCoxeterM23(float value)
    {
        SetGeneralCoxeterM23(Mathf.RoundToInt(value));
    }

    public void SetGeneralCoxeterM23(int value)
    {
        int m01;
        int m02;
        int m03;
        int m12;
        int m13;
        int m23;

        GetSelectedFiniteCoxeterMatrix(
            out m01,
            out m02,
            out m03,
            out m12,
            out m13,
            out m23);
        // When the selected shape uses the general branch signature, the new value goes into the
        // fifth (m13) argument slot and the sixth keeps its read value; otherwise it replaces the
        // sixth (m23) slot.
        if (GetSelectedShapeUsesGeneralCoxeterBranchSignature())
        {
            SetSelectedFiniteCoxeterMatrixProfile(m01, m02, m03, m12, value, m23);
            return;
        }

        SetSelectedFiniteCoxeterMatrixProfile(m01, m02, m03, m12, m13, value);
    }

    /// <summary>
    /// Slider overload; rounding sends halves to the even integer before the index is sanitized.
    /// </summary>
    public void SetFiniteCoxeterPresetIndex(float value)
    {
        SetFiniteCoxeterPresetIndex(Mathf.RoundToInt(value));
    }

    public void SetFiniteCoxeterPresetIndex(int value)
    {
        // The index is sanitized once, outside the delegate, so the stored index, preset edges,
        // default active-node mask and fallback diagram all come from the same value.
        int sanitized = ShapeModelFactory4D.SanitizeFiniteCoxeterPresetIndex(value);
        SetSelectedFiniteCoxeterProfile(
            delegate(ShapeDialProfile profile)
            {
                profile.coxeterPresetIndex = sanitized;
                // Overwrites all six edge orders in the profile with the preset's edges,
                // discarding any matrix that was edited by hand.
                ShapeModelFactory4D.GetFiniteCoxeterPresetEdges(
                    sanitized,
                    out profile.coxeterM01,
                    out profile.coxeterM02,
                    out profile.coxeterM03,
                    out profile.coxeterM12,
                    out profile.coxeterM13,
                    out profile.coxeterM23);
                // The active-node mask is reset to the preset's default, replacing any mask chosen
                // for the previous matrix.
                profile.coxeterActiveNodeMask = ShapeModelFactory4D.GetFiniteCoxeterPresetDefaultActiveNodeMask(sanitized);
                profile.coxeterDiagram = GetFinitePresetDiagramFallback(sanitized);
            },
            delegate(ShapeDialProfile profile)
            {
                // The message reads the index back from the profile after
                // SanitizeShapeDialProfileForShape has run, so it reports the value actually
                // stored.
                return "Coxeter preset: " + ShapeModelFactory4D.GetFiniteCoxeterPresetLabel(profile.coxeterPresetIndex);
            });
    }

    /// <summary>
    /// Advances one of the six matrix entries to its next edge order, wrapping from the maximum to
    /// the minimum. componentIndex 0 to 4 pick m01, m02, m03, m12 and m13, and any other value,
    /// negatives included, picks m23. The setter that is called decides which argument slot
    /// receives the value, so the default case follows SetGeneralCoxeterM23's branch-signature
    /// rule.
    /// </summary>
    private void CycleFiniteCoxeterEdgeComponent(int componentIndex)
    {
        int next = 2;
        switch (componentIndex)
        {
            case 0:
                next = GetNextFiniteCoxeterEdgeValue(GetSelectedGeneralCoxeterM01());
                SetGeneralCoxeterM01(next);
                break;
            case 1:
                next = GetNextFiniteCoxeterEdgeValue(GetSelectedFiniteCoxeterM02());
                SetFiniteCoxeterM02(next);
                break;
            case 2:
                next = GetNextFiniteCoxeterEdgeValue(GetSelectedFiniteCoxeterM03());
                SetFiniteCoxeterM03(next);
                break;
            case 3:
                next = GetNextFiniteCoxeterEdgeValue(GetSelectedGeneralCoxeterM12());
                SetGeneralCoxeterM12(next);
                break;
            case 4:
                next = GetNextFiniteCoxeterEdgeValue(GetSelectedFiniteCoxeterM13());
                SetFiniteCoxeterM13(next);
                break;
            default:
                next = GetNextFiniteCoxeterEdgeValue(GetSelectedGeneralCoxeterM23());
                SetGeneralCoxeterM23(next);
                break;
        }
    }

    /// <summary>
    /// Rounds and sanitizes the slider value before the delegate, so every selected honeycomb shape
    /// receives the same overall extent.
    /// </summary>
    public void SetHoneycombExtent(float value)
    {
        int sanitized = SanitizeHoneycombExtent(Mathf.RoundToInt(value));
        SetSelectedHoneycombProfile(
            delegate(ShapeDialProfile profile)
            {
                profile.honeycombExtent = sanitized;

                Vector4Int resolvedOrigin;
                Vector4Int resolvedExtent;
                // Index 4 acts as the manual state: manual origin and axis edits set it, and the
                // preset cyclers skip resolving on it. When any other neighborhood preset resolves
                // for this lattice and extent, its origin and per-axis extents replace the current
                // ones, and the origin preset is set to 4 as well.
                if (profile.honeycombNeighborhoodPresetIndex != 4 &&
                    ShapeModelFactory4D.TryResolveHoneycombNeighborhoodPreset(
                        profile.honeycombLattice,
                        profile.honeycombNeighborhoodPresetIndex,
                        sanitized,
                        out resolvedOrigin,
                        out resolvedExtent))
                {
                    profile.honeycombOriginPresetIndex = 4;
                    profile.honeycombOriginX = resolvedOrigin.x;
                    profile.honeycombOriginY = resolvedOrigin.y;
                    profile.honeycombOriginZ = resolvedOrigin.z;
                    profile.honeycombOriginW = resolvedOrigin.w;
                    profile.honeycombAxisExtentX = resolvedExtent.x;
                    profile.honeycombAxisExtentY = resolvedExtent.y;
                    profile.honeycombAxisExtentZ = resolvedExtent.z;
                    profile.honeycombAxisExtentW = resolvedExtent.w;
                    return;
                }

                // With no resolved neighborhood, the existing per-axis extents are kept but
                // sanitized again, with the new overall extent passed as their bound.
                profile.honeycombAxisExtentX = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentX, sanitized);
                profile.honeycombAxisExtentY = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentY, sanitized);
                profile.honeycombAxisExtentZ = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentZ, sanitized);
                profile.honeycombAxisExtentW = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentW, sanitized);
            },
            delegate(ShapeDialProfile profile)
            {
                return "Honeycomb extent: " + profile.honeycombExtent;
            });
    }

    /// <summary>
    /// Spacing stays a float and is not rounded, only sanitized.
    /// </summary>
    public void SetHoneycombSpacing(float value)
    {
        float sanitized = SanitizeHoneycombSpacing(value);
        SetSelectedHoneycombProfile(
            delegate(ShapeDialProfile profile)
            {
                profile.honeycombSpacing = sanitized;
            },
            delegate(ShapeDialProfile profile)
            {
                return "Honeycomb spacing: " + profile.honeycombSpacing.ToString("0.00");
            });
    }

    public void CycleHoneycombLattice()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        // The next index is the selected profile's lattice index plus one, wrapped by the lattice
        // count (with four lattices, index 3 goes to 0). That one lattice is then applied to every
        // selected honeycomb shape.
        int nextIndex = (ShapeModelFactory4D.GetHoneycombLatticeIndex(profile.honeycombLattice) + 1) % ShapeModelFactory4D.HoneycombLatticeCount;
        SetSelectedHoneycombProfile(
            delegate(ShapeDialProfile p)
            {
                p.honeycombLattice = ShapeModelFactory4D.GetHoneycombLattice(nextIndex);

                Vector4Int resolvedOrigin;
                Vector4Int resolvedExtent;
                // TryResolveHoneycombNeighborhoodPreset takes the lattice as input, so a
                // non-manual preset is resolved again against the new lattice and the profile's
                // extent. Unlike SetHoneycombExtent there is no early return here, so the slice
                // preset below is resolved as well.
                if (p.honeycombNeighborhoodPresetIndex != 4 &&
                    ShapeModelFactory4D.TryResolveHoneycombNeighborhoodPreset(
                        p.honeycombLattice,
                        p.honeycombNeighborhoodPresetIndex,
                        p.honeycombExtent,
                        out resolvedOrigin,
                        out resolvedExtent))
                {
                    p.honeycombOriginPresetIndex = 4;
                    p.honeycombOriginX = resolvedOrigin.x;
                    p.honeycombOriginY = resolvedOrigin.y;
                    p.honeycombOriginZ = resolvedOrigin.z;
                    p.honeycombOriginW = resolvedOrigin.w;
                    p.honeycombAxisExtentX = resolvedExtent.x;
                    p.honeycombAxisExtentY = resolvedExtent.y;
                    p.honeycombAxisExtentZ = resolvedExtent.z;
                    p.honeycombAxisExtentW = resolvedExtent.w;
                }

                float resolvedSliceW;
                // The same applies to the slice preset: unless it is 4, the resolved W replaces
                // sdfSliceW. If resolution fails, the old W stays.
                if (p.honeycombSlicePresetIndex != 4 &&
                    ShapeModelFactory4D.TryResolveHoneycombSlicePreset(
                        p.honeycombLattice,
                        p.honeycombSlicePresetIndex,
                        out resolvedSliceW))
                {
                    p.sdfSliceW = resolvedSliceW;
                }
            },
            delegate(ShapeDialProfile p)
            {
                return "Honeycomb lattice: " + ShapeModelFactory4D.GetHoneycombLatticeLabel(p.honeycombLattice);
            });
    }

    public void CycleHoneycombNeighborhoodPreset()
    {
        int current = ShapeModelFactory4D.SanitizeHoneycombNeighborhoodPresetIndex(
            GetSelectedShapeDialProfile().honeycombNeighborhoodPresetIndex);
        // The next index is computed once from the selected profile and written to every selected
        // honeycomb shape.
        int nextIndex = (current + 1) % ShapeModelFactory4D.HoneycombNeighborhoodPresetCount;
        SetSelectedHoneycombProfile(
            delegate(ShapeDialProfile p)
            {
                p.honeycombNeighborhoodPresetIndex = nextIndex;
                // Landing on 4 leaves the current origin and axis extents untouched, so passing
                // through the manual slot keeps the last resolved or hand-set window.
                if (nextIndex == 4)
                {
                    return;
                }

                Vector4Int resolvedOrigin;
                Vector4Int resolvedExtent;
                // If resolution fails, the new index is still stored but the origin and extents
                // stay as they were.
                if (ShapeModelFactory4D.TryResolveHoneycombNeighborhoodPreset(
                        p.honeycombLattice,
                        nextIndex,
                        p.honeycombExtent,
                        out resolvedOrigin,
                        out resolvedExtent))
                {
                    p.honeycombOriginPresetIndex = 4;
                    p.honeycombOriginX = resolvedOrigin.x;
                    p.honeycombOriginY = resolvedOrigin.y;
                    p.honeycombOriginZ = resolvedOrigin.z;
                    p.honeycombOriginW = resolvedOrigin.w;
                    p.honeycombAxisExtentX = resolvedExtent.x;
                    p.honeycombAxisExtentY = resolvedExtent.y;
                    p.honeycombAxisExtentZ = resolvedExtent.z;
                    p.honeycombAxisExtentW = resolvedExtent.w;
                }
            },
            delegate(ShapeDialProfile p)
            {
                return "Honeycomb focus: " + ShapeModelFactory4D.GetHoneycombNeighborhoodPresetLabel(
                    p.honeycombLattice,
                    p.honeycombNeighborhoodPresetIndex);
            });
    }

    /// <summary>
    /// Applying an origin preset sets the neighborhood preset to 4, so later extent or lattice
    /// changes skip re-resolving and do not overwrite this origin.
    /// </summary>
    public void CycleHoneycombOriginPreset()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        int nextIndex = (ShapeModelFactory4D.SanitizeHoneycombOriginPresetIndex(profile.honeycombOriginPresetIndex) + 1) % ShapeModelFactory4D.HoneycombOriginPresetCount;
        // The preset origin is looked up once, outside the delegate, and shared by all selected
        // shapes.
        Vector4Int presetOrigin = ShapeModelFactory4D.GetHoneycombOriginPreset(nextIndex);
        SetSelectedHoneycombProfile(
            delegate(ShapeDialProfile p)
            {
                p.honeycombNeighborhoodPresetIndex = 4;
                p.honeycombOriginPresetIndex = nextIndex;
                p.honeycombOriginX = presetOrigin.x;
                p.honeycombOriginY = presetOrigin.y;
                p.honeycombOriginZ = presetOrigin.z;
                p.honeycombOriginW = presetOrigin.w;
            },
            delegate(ShapeDialProfile p)
            {
                return "Honeycomb origin: " + ShapeModelFactory4D.GetHoneycombOriginPresetLabel(p.honeycombOriginPresetIndex);
            });
    }

    /// <summary>
    /// Each axis wrapper passes a getter, a setter and a label, so one routine handles all four
    /// origin coordinates.
    /// </summary>
    public void CycleHoneycombOriginX()
    {
        CycleHoneycombOriginCoordinate(delegate(ShapeDialProfile p) { return p.honeycombOriginX; }, delegate(ShapeDialProfile p, int value) { p.honeycombOriginX = value; }, "X");
    }

    public void CycleHoneycombOriginY()
    {
        CycleHoneycombOriginCoordinate(delegate(ShapeDialProfile p) { return p.honeycombOriginY; }, delegate(ShapeDialProfile p, int value) { p.honeycombOriginY = value; }, "Y");
    }

    public void CycleHoneycombOriginZ()
    {
        CycleHoneycombOriginCoordinate(delegate(ShapeDialProfile p) { return p.honeycombOriginZ; }, delegate(ShapeDialProfile p, int value) { p.honeycombOriginZ = value; }, "Z");
    }

    public void CycleHoneycombOriginW()
    {
        CycleHoneycombOriginCoordinate(delegate(ShapeDialProfile p) { return p.honeycombOriginW; }, delegate(ShapeDialProfile p, int value) { p.honeycombOriginW = value; }, "W");
    }

    /// <summary>
    /// Same pattern for the four per-axis extents, all stepped by CycleHoneycombAxisExtent.
    /// </summary>
    public void CycleHoneycombAxisExtentX()
    {
        CycleHoneycombAxisExtent(delegate(ShapeDialProfile p) { return p.honeycombAxisExtentX; }, delegate(ShapeDialProfile p, int value) { p.honeycombAxisExtentX = value; }, "X");
    }

    public void CycleHoneycombAxisExtentY()
    {
        CycleHoneycombAxisExtent(delegate(ShapeDialProfile p) { return p.honeycombAxisExtentY; }, delegate(ShapeDialProfile p, int value) { p.honeycombAxisExtentY = value; }, "Y");
    }

    public void CycleHoneycombAxisExtentZ()
    {
        CycleHoneycombAxisExtent(delegate(ShapeDialProfile p) { return p.honeycombAxisExtentZ; }, delegate(ShapeDialProfile p, int value) { p.honeycombAxisExtentZ = value; }, "Z");
    }

    public void CycleHoneycombAxisExtentW()
    {
        CycleHoneycombAxisExtent(delegate(ShapeDialProfile p) { return p.honeycombAxisExtentW; }, delegate(ShapeDialProfile p, int value) { p.honeycombAxisExtentW = value; }, "W");
    }

    public void CycleHoneycombSlicePreset()
    {
        int current = ShapeModelFactory4D.SanitizeHoneycombSlicePresetIndex(
            GetSelectedShapeDialProfile().honeycombSlicePresetIndex);
        int nextIndex = (current + 1) % ShapeModelFactory4D.HoneycombSlicePresetCount;
        SetSelectedHoneycombProfile(
            delegate(ShapeDialProfile p)
            {
                p.honeycombSlicePresetIndex = nextIndex;
                // Index 4 stores the index without touching sdfSliceW, so the current W is kept.
                if (nextIndex == 4)
                {
                    return;
                }

                float resolvedSliceW;
                if (ShapeModelFactory4D.TryResolveHoneycombSlicePreset(
                        p.honeycombLattice,
                        nextIndex,
                        out resolvedSliceW))
                {
                    // A preset that fails to resolve for the current lattice also leaves sdfSliceW
                    // unchanged, although its index has already been stored.
                    p.sdfSliceW = resolvedSliceW;
                }
            },
            delegate(ShapeDialProfile p)
            {
                return "Honeycomb slice: " + ShapeModelFactory4D.GetHoneycombSlicePresetLabel(
                    p.honeycombLattice,
                    p.honeycombSlicePresetIndex);
            });
    }

    /// <summary>
    /// Steps one origin coordinate up by one and wraps to -3 once the sanitized value reaches 3 or
    /// more: 2 becomes 3, 3 becomes -3, and -3 becomes -2. The next value comes from the selected
    /// profile and is applied to every selected honeycomb shape. Setting the neighborhood preset to
    /// 4 keeps a later extent or lattice change from replacing the manual coordinate.
    /// </summary>
    private void CycleHoneycombOriginCoordinate(
        Func<ShapeDialProfile, int> getter,
        Action<ShapeDialProfile, int> setter,
        string axisLabel)
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        int current = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(getter(profile));
        int next = current >= 3 ? -3 : current + 1;

        SetSelectedHoneycombProfile(
            delegate(ShapeDialProfile p)
            {
                p.honeycombNeighborhoodPresetIndex = 4;
                setter(p, next);
            },
            delegate(ShapeDialProfile p)
            {
                // The message reads through the same getter on the selected profile and sanitizes
                // the result, so it shows the stored value.
                return "Honeycomb origin " + axisLabel + ": " + ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(getter(p));
            });
    }

    /// <summary>
    /// Steps one per-axis extent from 1 up to the sanitized overall extent and wraps back to 1, so
    /// with an overall extent of 3 the sequence is 1, 2, 3, 1. Because the test is current &gt;=
    /// max, any value at or above the bound wraps straight to 1.
    /// </summary>
    private void CycleHoneycombAxisExtent(
        Func<ShapeDialProfile, int> getter,
        Action<ShapeDialProfile, int> setter,
        string axisLabel)
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        int max = SanitizeHoneycombExtent(profile.honeycombExtent);
        int current = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(getter(profile), max);
        int next = current >= max ? 1 : current + 1;

        SetSelectedHoneycombProfile(
            delegate(ShapeDialProfile p)
            {
                // A manual axis change also sets the neighborhood preset to 4, so a later extent
                // or lattice change keeps this value.
                p.honeycombNeighborhoodPresetIndex = 4;
                setter(p, next);
            },
            delegate(ShapeDialProfile p)
            {
                return "Honeycomb axis " + axisLabel + ": " + ShapeModelFactory4D.SanitizeHoneycombAxisExtent(getter(p), p.honeycombExtent);
            });
    }

    /// <summary>
    /// Applies mutate to every selected shape that passes IsHoneycombPreviewShape and skips the
    /// others. For each shape it keeps runtime scale in the profile, mutates, sanitizes, copies the
    /// result into the default honeycomb fields and rebuilds. With several shapes, the defaults end
    /// up holding the values of the last shape processed.
    /// </summary>
    private void SetSelectedHoneycombProfile(Action<ShapeDialProfile> mutate, Func<ShapeDialProfile, string> message)
    {
        bool applied = false;
        IterateSelectedShapes(delegate(GameObject shapeRoot, Shape4D.Shape4DType shapeType, ShapeDialProfile profile)
        {
            if (!IsHoneycombPreviewShape(shapeType))
            {
                return;
            }

            PreserveRuntimeScaleInProfile(shapeRoot, profile);
            if (mutate != null)
            {
                mutate(profile);
            }
            // Sanitizing after the mutation means the defaults below and the rebuild see sanitized
            // values even when a delegate wrote a raw one.
            SanitizeShapeDialProfileForShape(shapeType, profile);

            defaultHoneycombExtent = profile.honeycombExtent;
            defaultHoneycombSpacing = profile.honeycombSpacing;
            defaultHoneycombLatticeIndex = ShapeModelFactory4D.GetHoneycombLatticeIndex(profile.honeycombLattice);
            defaultHoneycombOriginPresetIndex = ShapeModelFactory4D.SanitizeHoneycombOriginPresetIndex(profile.honeycombOriginPresetIndex);
            defaultHoneycombOriginX = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(profile.honeycombOriginX);
            defaultHoneycombOriginY = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(profile.honeycombOriginY);
            defaultHoneycombOriginZ = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(profile.honeycombOriginZ);
            defaultHoneycombOriginW = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(profile.honeycombOriginW);
            RebuildRotatableShapeRoot(shapeRoot, shapeType);
            RefreshShapePresentation(shapeRoot, shapeType, profile);
            applied = true;
        });

        // If no selected shape was a honeycomb, nothing was rebuilt, so the physics sync is
        // skipped and a hint is published instead.
        if (!applied)
        {
            GameEventBus.PublishMessage("Honeycomb controls apply to honeycomb window shapes.");
            return;
        }

        // Physics is synced once, after all rebuilds, rather than once per shape.
        SyncShapePhysicsNow();
        // The message delegate receives the selected shape's profile, not each iterated one. With
        // a null delegate, the fallback text reports the selection count.
        GameEventBus.PublishMessage(message != null ? message(GetSelectedShapeDialProfile()) : ("Honeycomb windows updated: " + GetSelectionCount() + " selected."));
    }

    /// <summary>
    /// Returns the index after the first entry equal to current, wrapping to 0 at the end. For {1,
    /// 2, 4}, current 4 gives 0 and current 2 gives 2. A value missing from the array, or an empty
    /// array, also gives 0. The caller receives an index, not a value.
    /// </summary>
    private static int GetNextDiscreteIndex(int[] values, int current)
    {
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] == current)
            {
                return (i + 1) % values.Length;
            }
        }

        return 0;
    }

    /// <summary>
    /// Float overload: an entry matches when it is within BatchedLineThicknessTolerance of current,
    /// and the first such entry wins.
    /// </summary>
    private static int GetNextDiscreteIndex(float[] values, float current)
    {
        for (int i = 0; i < values.Length; i++)
        {
            if (Mathf.Abs(values[i] - current) <= BatchedLineThicknessTolerance)
            {
                return (i + 1) % values.Length;
            }
        }

        return 0;
    }

    /// <summary>
    /// Forwards to SetSelectedFiniteCoxeterProfile, so custom Coxeter edits share its support check
    /// and default bookkeeping.
    /// </summary>
    private void SetSelectedCustomCoxeterProfile(Action<ShapeDialProfile> mutate, Func<ShapeDialProfile, string> message)
    {
        SetSelectedFiniteCoxeterProfile(mutate, message);
    }

    /// <summary>
    /// Sanitizes the requested active-node mask against the selected profile's current preset and
    /// six edge orders before mutating, so the stored mask matches the matrix in place at call
    /// time.
    /// </summary>
    private void SetSelectedCoxeterActiveNodeProfile(int value)
    {
        Shape4D.Shape4DType shapeType = GetSelectedShapeType();
        if (!GetSelectedShapeSupportsCoxeterActiveNodeControls())
        {
            GameEventBus.PublishMessage("Active-node controls apply to custom and general Coxeter authoring shapes.");
            return;
        }

        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        int sanitized = ShapeModelFactory4D.SanitizeFiniteCoxeterActiveNodeMask(
            profile.coxeterPresetIndex,
            profile.coxeterM01,
            profile.coxeterM02,
            profile.coxeterM03,
            profile.coxeterM12,
            profile.coxeterM13,
            profile.coxeterM23,
            value);
        SetSelectedCoxeterProfile(
            delegate(ShapeDialProfile p)
            {
                p.coxeterActiveNodeMask = sanitized;
            },
            delegate(ShapeDialProfile p)
            {
                return "Active nodes: " + ShapeModelFactory4D.GetCustomCoxeterActiveNodeMaskLabel(p.coxeterActiveNodeMask);
            });
    }

    /// <summary>
    /// Replaces m01, m12 and m23, and passes through the selected m02, m03 and m13 after reading
    /// them.
    /// </summary>
    private void SetSelectedGeneralCoxeterProfile(int m01, int m12, int m23)
    {
        SetSelectedFiniteCoxeterMatrixProfile(
            m01,
            GetSelectedFiniteCoxeterM02(),
            GetSelectedFiniteCoxeterM03(),
            m12,
            GetSelectedFiniteCoxeterM13(),
            m23);
    }

    /// <summary>
    /// Another forwarder to SetSelectedFiniteCoxeterProfile.
    /// </summary>
    private void SetSelectedCoxeterProfile(Action<ShapeDialProfile> mutate, Func<ShapeDialProfile, string> message)
    {
        SetSelectedFiniteCoxeterProfile(mutate, message);
    }

    /// <summary>
    /// Two gates apply: this method requires general chain control support, and the finite applier
    /// then requires active-node control support. If either fails, it publishes its own message and
    /// nothing changes.
    /// </summary>
    private void SetSelectedFiniteCoxeterMatrixProfile(int m01, int m02, int m03, int m12, int m13, int m23)
    {
        if (!GetSelectedShapeSupportsGeneralCoxeterChainControls())
        {
            GameEventBus.PublishMessage("Finite Coxeter matrix controls apply to the unified Coxeter authoring shapes.");
            return;
        }

        SetSelectedFiniteCoxeterProfile(
            delegate(ShapeDialProfile profile)
            {
                // Each edge is sanitized separately inside the delegate, so values stepped by
                // cycling or sliders are stored as SanitizeFiniteCoxeterEdgeOrder returns them.
                profile.coxeterM01 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(m01);
                profile.coxeterM02 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(m02);
                profile.coxeterM03 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(m03);
                profile.coxeterM12 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(m12);
                profile.coxeterM13 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(m13);
                profile.coxeterM23 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(m23);
            },
            delegate(ShapeDialProfile profile)
            {
                // The label is read from the selection after the edit, not from the delegate's
                // profile argument.
                return "Coxeter matrix: " + GetSelectedGeneralCoxeterChainLabel();
            });
    }

    /// <summary>
    /// Steps an edge order by one and wraps from MaxGeneralCoxeterChainEdgeOrder to
    /// MinGeneralCoxeterChainEdgeOrder. With a minimum of 2 and a maximum of 5, the sequence would
    /// be 2, 3, 4, 5, 2. The sanitized value is compared, so any stored order that sanitizes to the
    /// maximum or above wraps to the minimum.
    /// </summary>
    private int GetNextFiniteCoxeterEdgeValue(int current)
    {
        int sanitized = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(current);
        if (sanitized < ShapeModelFactory4D.MaxGeneralCoxeterChainEdgeOrder)
        {
            return sanitized + 1;
        }

        return ShapeModelFactory4D.MinGeneralCoxeterChainEdgeOrder;
    }

    /// <summary>
    /// Maps the sanitized preset index to a diagram. Index 1, and every index without its own case
    /// (0 included), give A4.
    /// </summary>
    private CoxeterDiagram4D GetFinitePresetDiagramFallback(int presetIndex)
    {
        switch (ShapeModelFactory4D.SanitizeFiniteCoxeterPresetIndex(presetIndex))
        {
            case 1:
                return CoxeterDiagram4D.A4;
            case 2:
                return CoxeterDiagram4D.B4;
            case 3:
                return CoxeterDiagram4D.F4;
            case 4:
                return CoxeterDiagram4D.H4;
            case 5:
                return CoxeterDiagram4D.D4;
            case 6:
                return CoxeterDiagram4D.A2xA2;
            default:
                return CoxeterDiagram4D.A4;
        }
    }

    /// <summary>
    /// Unlike the honeycomb applier, this edits the current shape alone and does not call
    /// SyncShapePhysicsNow. After mutating and sanitizing, it records the preset index, all six
    /// edge orders, the diagram index and the active-node mask as defaults.
    /// </summary>
    private void SetSelectedFiniteCoxeterProfile(Action<ShapeDialProfile> mutate, Func<ShapeDialProfile, string> message)
    {
        Shape4D.Shape4DType shapeType = GetSelectedShapeType();
        if (!GetSelectedShapeSupportsCoxeterActiveNodeControls())
        {
            GameEventBus.PublishMessage("Finite Coxeter controls apply to the unified Coxeter authoring shapes.");
            return;
        }

        GameObject shapeRoot = GetCurrentShape();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        PreserveRuntimeScaleInProfile(shapeRoot, profile);
        if (mutate != null)
        {
            mutate(profile);
        }
        SanitizeShapeDialProfileForShape(shapeType, profile);

        defaultCoxeterPresetIndex = ShapeModelFactory4D.SanitizeFiniteCoxeterPresetIndex(profile.coxeterPresetIndex);
        defaultCoxeterM01 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM01);
        defaultCoxeterM02 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM02);
        defaultCoxeterM03 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM03);
        defaultCoxeterM12 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM12);
        defaultCoxeterM13 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM13);
        defaultCoxeterM23 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM23);
        defaultCustomCoxeterDiagramIndex = ShapeModelFactory4D.GetCustomCoxeterDiagramIndex(profile.coxeterDiagram);
        // The mask default is sanitized against the profile's preset and edges, so it stays
        // consistent with the matrix just written.
        defaultCustomCoxeterActiveNodeMask = ShapeModelFactory4D.SanitizeFiniteCoxeterActiveNodeMask(
            profile.coxeterPresetIndex,
            profile.coxeterM01,
            profile.coxeterM02,
            profile.coxeterM03,
            profile.coxeterM12,
            profile.coxeterM13,
            profile.coxeterM23,
            profile.coxeterActiveNodeMask);
        // The general-chain defaults copy the finite m01, m12 and m23, so both sets of defaults
        // describe the same matrix.
        defaultGeneralCoxeterM01 = defaultCoxeterM01;
        defaultGeneralCoxeterM12 = defaultCoxeterM12;
        defaultGeneralCoxeterM23 = defaultCoxeterM23;

        RebuildRotatableShapeRoot(shapeRoot, shapeType);
        RefreshShapePresentation(shapeRoot, shapeType, profile);

        // Here the message delegate receives the edited profile itself.
        GameEventBus.PublishMessage(message != null ? message(profile) : "Coxeter authoring updated.");
    }

    /// <summary>
    /// Gated by IsSliceControlShape. The slice W, thickness and grid resolution are copied into the
    /// live sdf fields, not into default fields.
    /// </summary>
    private void SetSelectedSdfSliceProfile(Action<ShapeDialProfile> mutate, Func<ShapeDialProfile, string> message)
    {
        Shape4D.Shape4DType shapeType = GetSelectedShapeType();
        if (!IsSliceControlShape(shapeType))
        {
            GameEventBus.PublishMessage("Slice controls apply to SDF and polytope slice shapes.");
            return;
        }

        GameObject shapeRoot = GetCurrentShape();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        PreserveRuntimeScaleInProfile(shapeRoot, profile);
        if (mutate != null)
        {
            mutate(profile);
        }
        SanitizeShapeDialProfileForShape(shapeType, profile);

        sdfSliceW = profile.sdfSliceW;
        sdfSliceThickness = profile.sdfSliceThickness;
        sdfGridResolution = profile.sdfGridResolution;

        RebuildRotatableShapeRoot(shapeRoot, shapeType);
        RefreshShapePresentation(shapeRoot, shapeType, profile);
        GameEventBus.PublishMessage(message != null ? message(profile) : "SDF slice updated.");
    }

    /// <summary>
    /// A null supportsShape counts as unsupported, and a null unsupportedMessage falls back to a
    /// generic text.
    /// </summary>
    private void SetSelectedSdfAuthoringProfile(
        Func<Shape4D.Shape4DType, bool> supportsShape,
        Action<ShapeDialProfile> mutate,
        Func<ShapeDialProfile, string> message,
        string unsupportedMessage)
    {
        Shape4D.Shape4DType shapeType = GetSelectedShapeType();
        if (supportsShape == null || !supportsShape(shapeType))
        {
            GameEventBus.PublishMessage(unsupportedMessage ?? "SDF authoring controls do not apply to this shape.");
            return;
        }

        GameObject shapeRoot = GetCurrentShape();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        PreserveRuntimeScaleInProfile(shapeRoot, profile);
        if (mutate != null)
        {
            mutate(profile);
        }
        SanitizeShapeDialProfileForShape(shapeType, profile);

        // The fractal and CSG settings are written to both the default fields and the live fields.
        defaultSdfFractalIterations = profile.sdfFractalIterations;
        defaultSdfFractalBailout = profile.sdfFractalBailout;
        defaultSdfCsgBlend = profile.sdfCsgBlend;
        defaultSdfFractalPresetIndex = profile.sdfFractalPresetIndex;
        defaultSdfCsgPresetIndex = profile.sdfCsgPresetIndex;
        sdfFractalIterations = profile.sdfFractalIterations;
        sdfFractalBailout = profile.sdfFractalBailout;
        sdfCsgBlend = profile.sdfCsgBlend;
        sdfFractalPresetIndex = profile.sdfFractalPresetIndex;
        sdfCsgPresetIndex = profile.sdfCsgPresetIndex;

        RebuildRotatableShapeRoot(shapeRoot, shapeType);
        RefreshShapePresentation(shapeRoot, shapeType, profile);
        GameEventBus.PublishMessage(message != null ? message(profile) : "SDF authoring updated.");
    }

    /// <summary>
    /// Gated by IsPolytopeSliceShape; the only default it records is the slice source index.
    /// </summary>
    private void SetSelectedPolytopeSliceProfile(Action<ShapeDialProfile> mutate, Func<ShapeDialProfile, string> message)
    {
        Shape4D.Shape4DType shapeType = GetSelectedShapeType();
        if (!ShapeModelFactory4D.IsPolytopeSliceShape(shapeType))
        {
            GameEventBus.PublishMessage("Polytope source applies to 4D Polytope Slice.");
            return;
        }

        GameObject shapeRoot = GetCurrentShape();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        PreserveRuntimeScaleInProfile(shapeRoot, profile);
        if (mutate != null)
        {
            mutate(profile);
        }
        SanitizeShapeDialProfileForShape(shapeType, profile);

        defaultPolytopeSliceSourceIndex = profile.polytopeSliceSourceIndex;
        RebuildRotatableShapeRoot(shapeRoot, shapeType);
        RefreshShapePresentation(shapeRoot, shapeType, profile);
        GameEventBus.PublishMessage(message != null ? message(profile) : "Polytope slice source updated.");
    }
}
