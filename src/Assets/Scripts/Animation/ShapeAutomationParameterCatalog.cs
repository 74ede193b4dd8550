/*
 * Holds one fixed, process-wide table of shape parameters that can be automated, and answers
 * lookups against it by id, by group and by shape. A hand-written base array is extended once,
 * during static initialization, with generated per-index color channels for face ramps and face
 * palettes. The result is then indexed into an ordinal, case-sensitive dictionary. Queries never
 * change the table: list queries build fresh lists in catalog order, and id queries go through the
 * dictionary. All state comes from static field initializers whose textual order matters, because
 * each later table is built from earlier ones.
 */
using System;
using System.Collections.Generic;
using Shape4D;
using UnityEngine;

/// <summary>
/// The static field initializers at the bottom run top to bottom on first use of the class: the
/// three export masks, then baseParameters, then parameters, then parameterById. If a field is
/// moved above one it reads, it sees null or the default enum value. For example, placing
/// parameterById above parameters makes BuildLookup read a null array, and the type initializer
/// then fails with a TypeInitializationException.
/// </summary>
public static class ShapeAutomationParameterCatalog
{
    /// <summary>
    /// Returns the built array itself, typed as a read-only list, in catalog order: base entries
    /// first, then face-ramp entries, then face-palette entries. Its count is the base array length
    /// plus 2004 generated entries.
    /// </summary>
    public static IReadOnlyList<ShapeAutomationParameterDefinition> All => parameters;

    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "Faces.Hue" does not find "faces.hue". Returns
    /// false with a null definition for null, empty, whitespace-only or unknown ids.
    /// </summary>
    public static bool TryGet(string id, out ShapeAutomationParameterDefinition definition)
    {
        // The guard also keeps a null key away from Dictionary.TryGetValue, which throws
        // ArgumentNullException on null. Without the guard, a blank id such as "  " would simply
        // miss rather than throw.
        if (string.IsNullOrWhiteSpace(id))
        {
            definition = null;
            return false;
        }

        // On a miss, TryGetValue sets definition to null, so callers can rely on a null definition
        // whenever this returns false.
        return parameterById.TryGetValue(id, out definition);
    }

    /// <summary>
    /// Walks the whole catalog linearly and returns a new list on each call, in catalog order.
    /// Callers may add or remove items without touching the catalog, but the definition objects are
    /// shared with it. A group with no entries yields an empty list, never null.
    /// </summary>
    public static List<ShapeAutomationParameterDefinition> GetByGroup(ShapeAutomationParameterGroup group)
    {
        var results = new List<ShapeAutomationParameterDefinition>();
        for (int i = 0; i < parameters.Length; i++)
        {
            // Every generated ramp and palette channel is in Faces. GetByGroup(Faces) therefore
            // returns the seven base face entries, the four count/index entries and the 2000 color
            // channels, 2011 in all.
            if (parameters[i].group == group)
            {
                results.Add(parameters[i]);
            }
        }

        return results;
    }

    /// <summary>
    /// Keeps only definitions whose availability for the shape is exactly Available; every other
    /// availability value is dropped. The result is a fresh list per call, in catalog order.
    /// </summary>
    public static List<ShapeAutomationParameterDefinition> GetAvailableForShape(Shape4DType shape)
    {
        var results = new List<ShapeAutomationParameterDefinition>();
        for (int i = 0; i < parameters.Length; i++)
        {
            // GetAvailability is called on every entry, including all generated color channels, on
            // each call. Cost grows with the full catalog size, not just with the entries that
            // match.
            if (parameters[i].GetAvailability(shape) == ShapeAutomationParameterAvailability.Available)
            {
                results.Add(parameters[i]);
            }
        }

        return results;
    }

    /// <summary>
    /// An id that TryGet rejects (null, blank or not in the catalog) reports FutureRendererRequired
    /// rather than throwing. Known ids defer to the definition's own GetAvailability for the shape.
    /// </summary>
    public static ShapeAutomationParameterAvailability GetAvailability(string id, Shape4DType shape)
    {
        // Because FutureRendererRequired is not Available, an unknown id is filtered out exactly
        // as GetAvailableForShape would filter it.
        return TryGet(id, out var definition)
            ? definition.GetAvailability(shape)
            : ShapeAutomationParameterAvailability.FutureRendererRequired;
    }

    /// <summary>
    /// Worked cases: "rotation.auto.speed" is known and in Rotation4D, so it returns true.
    /// "rotation.spin" is unknown but has the prefix, so it returns true. "transform.scale" is
    /// known, is not Rotation4D and has no prefix, so it returns false. "Rotation.auto.speed"
    /// misses both the case-sensitive lookup and the ordinal prefix test, so it returns false.
    /// </summary>
    public static bool ConflictsWithManualMotion(string id)
    {
        // Returns before any prefix test, since calling StartsWith on a null id would throw
        // NullReferenceException.
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        if (!TryGet(id, out var definition))
        {
            // The prefix fallback lets ids that are not in the catalog still be classified as
            // rotation controls by naming alone.
            return id.StartsWith("rotation.", StringComparison.Ordinal);
        }

        // Every base "rotation." id is also in Rotation4D, so both clauses agree for the current
        // table. The group clause also covers any Rotation4D entry whose id lacks the prefix, and
        // the prefix clause covers any "rotation." id placed in another group.
        return definition.group == ShapeAutomationParameterGroup.Rotation4D ||
               id.StartsWith("rotation.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs once, from parameterById's initializer, so parameters must already be built. It uses
    /// the indexer rather than Add, so a duplicate id makes the later definition win in lookups
    /// while All still lists both, instead of throwing during type initialization.
    /// </summary>
    private static Dictionary<string, ShapeAutomationParameterDefinition> BuildLookup()
    {
        // The ordinal comparer keeps lookups byte-exact, culture-independent and case-sensitive,
        // matching the ordinal prefix checks in ConflictsWithManualMotion.
        var lookup = new Dictionary<string, ShapeAutomationParameterDefinition>(StringComparer.Ordinal);
        for (int i = 0; i < parameters.Length; i++)
        {
            // Keys come straight from each definition's id, so the dictionary holds one key per
            // distinct id and never more entries than parameters has.
            lookup[parameters[i].id] = parameters[i];
        }

        return lookup;
    }

    /// <summary>
    /// Assembles the final array once, in this order: the base array, ramp stop count, ramp active
    /// stop, 250 ramp stops of four channels each, palette color count, palette active slot, then
    /// 250 palette slots of four channels each. Base entries therefore keep their positions at the
    /// front of All.
    /// </summary>
    private static ShapeAutomationParameterDefinition[] BuildParameterCatalog()
    {
        // The capacity is sized so the list never reallocates while filling. The 8 covers the four
        // single Integer entries. Each 1000 covers one AddIndexedColorParameters call, which adds
        // 250 indices of 4 channels.
        var catalog = new List<ShapeAutomationParameterDefinition>(baseParameters.Length + 8 + 1000 + 1000);
        catalog.AddRange(baseParameters);
        // The stop count range of 1..250 matches the 250 ramp stops generated below; it defaults
        // to 1.
        catalog.Add(Integer("faces.ramp.stopCount", "Face Ramp Stop Count", ShapeAutomationParameterGroup.Faces, 1f, 250f, 1f, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Number of active face-ramp color stops."));
        // The active stop is a zero-based index 0..249 into those same 250 stops, but the
        // generated display names are one-based. Active stop 0 therefore refers to the entry
        // labelled "Ramp Stop 1".
        catalog.Add(Integer("faces.ramp.activeStop", "Face Ramp Active Stop", ShapeAutomationParameterGroup.Faces, 0f, 249f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Selected face-ramp stop index for editor parity."));
        // Adds ids faces.ramp.color0.hue through faces.ramp.color249.alpha, 1000 entries in total.
        AddIndexedColorParameters(catalog, "faces.ramp.color", "Ramp Stop", 250, "Face-ramp color stop");
        // Mirrors the ramp stop count for palette slots: range 1..250, default 1, matching the 250
        // palette slots generated below.
        catalog.Add(Integer("faces.palette.colorCount", "Face Color Slot Count", ShapeAutomationParameterGroup.Faces, 1f, 250f, 1f, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Number of active per-face color slots."));
        // A zero-based slot index 0..249; slot 0 is displayed as "Face Slot 1".
        catalog.Add(Integer("faces.palette.activeFace", "Face Color Active Slot", ShapeAutomationParameterGroup.Faces, 0f, 249f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Selected per-face color slot index for editor parity."));
        // Adds ids faces.palette.color0.hue through faces.palette.color249.alpha. They use the
        // same per-index defaults as the ramp, so ramp stop i and palette slot i start with
        // identical colors.
        AddIndexedColorParameters(catalog, "faces.palette.color", "Face Slot", 250, "Per-face color slot");
        // ToArray copies the entries into an exact-length array, which is what All exposes and
        // what the query loops index by Length.
        return catalog.ToArray();
    }

    /// <summary>
    /// For each zero-based index, appends four Float channels in the order hue, saturation, value,
    /// alpha. All four are in the Faces group, Continuous, BasicExport, with no support predicate.
    /// A count of 0 adds nothing.
    /// </summary>
    private static void AddIndexedColorParameters(List<ShapeAutomationParameterDefinition> results, string idPrefix, string displayPrefix, int count, string descriptionPrefix)
    {
        // Each iteration adds exactly four entries, so count 250 yields 1000 entries in
        // index-major order: color0.hue, color0.saturation, color0.value, color0.alpha, color1.hue
        // and so on.
        for (int i = 0; i < count; i++)
        {
            // Ids use the raw index with no separator ("faces.ramp.color12.hue"), while display
            // names and descriptions use the one-based number ("Ramp Stop 13 Hue"). Code that
            // builds ids from a UI slot number must subtract one.
            int oneBasedIndex = i + 1;
            // The default hue steps by 0.131 per index and is wrapped into [0, 1) by Mathf.Repeat.
            // For i=0 it is 0.73, the same as the faces.hue default. For i=1 it is 0.861 and for
            // i=2 it is 0.992. For i=3 the sum is 1.123, which wraps to 0.123. Float arithmetic
            // makes these values approximate.
            results.Add(Float($"{idPrefix}{i}.hue", $"{displayPrefix} {oneBasedIndex} Hue", ShapeAutomationParameterGroup.Faces, 0f, 1f, Mathf.Repeat(0.73f + i * 0.131f, 1f), ShapeAutomationUpdatePolicy.Continuous, BasicExport, $"{descriptionPrefix} {oneBasedIndex} hue."));
            // Saturation and value defaults are the same for every index; only the hue varies
            // between slots.
            results.Add(Float($"{idPrefix}{i}.saturation", $"{displayPrefix} {oneBasedIndex} Saturation", ShapeAutomationParameterGroup.Faces, 0f, 1f, 0.82f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, $"{descriptionPrefix} {oneBasedIndex} saturation."));
            // The id suffix is "value" while the display name says Brightness. Lookups must use
            // the ".value" id.
            results.Add(Float($"{idPrefix}{i}.value", $"{displayPrefix} {oneBasedIndex} Brightness", ShapeAutomationParameterGroup.Faces, 0f, 1f, 0.96f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, $"{descriptionPrefix} {oneBasedIndex} brightness."));
            // Alpha's minimum is 0.05, unlike the 0 minimum of the other three channels.
            results.Add(Float($"{idPrefix}{i}.alpha", $"{displayPrefix} {oneBasedIndex} Alpha", ShapeAutomationParameterGroup.Faces, 0.05f, 1f, 0.88f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, $"{descriptionPrefix} {oneBasedIndex} opacity."));
        }
    }

    /// <summary>
    /// Builds a definition of value kind Float with the range and default given by the caller. It
    /// passes true for both boolean constructor flags. By contrast, Enum, Bool and Discrete pass
    /// false for the first flag, and FutureFloat and FutureInteger pass false for the second. When
    /// no support predicate is given, null is passed through.
    /// </summary>
    private static ShapeAutomationParameterDefinition Float(
        string id,
        string displayName,
        ShapeAutomationParameterGroup group,
        float minValue,
        float maxValue,
        float defaultValue,
        ShapeAutomationUpdatePolicy updatePolicy,
        ShapeAutomationExportSupport exportSupport,
        string description,
        Func<Shape4DType, bool> supportPredicate = null)
    {
        // The arguments follow the constructor's order: id, display name, group, value kind, min,
        // max, default, update policy, export support, the two flags, description, support
        // predicate.
        return new ShapeAutomationParameterDefinition(id, displayName, group, ShapeAutomationValueKind.Float, minValue, maxValue, defaultValue, updatePolicy, exportSupport, true, true, description, supportPredicate);
    }

    /// <summary>
    /// Identical to Float except for value kind Integer. The range and default are still floats
    /// (for example 3f..24f for duoprism sides), so integer-ness is carried only by the value kind.
    /// </summary>
    private static ShapeAutomationParameterDefinition Integer(
        string id,
        string displayName,
        ShapeAutomationParameterGroup group,
        float minValue,
        float maxValue,
        float defaultValue,
        ShapeAutomationUpdatePolicy updatePolicy,
        ShapeAutomationExportSupport exportSupport,
        string description,
        Func<Shape4DType, bool> supportPredicate = null)
    {
        // Same flags as Float: true, true.
        return new ShapeAutomationParameterDefinition(id, displayName, group, ShapeAutomationValueKind.Integer, minValue, maxValue, defaultValue, updatePolicy, exportSupport, true, true, description, supportPredicate);
    }

    /// <summary>
    /// The range is given as float indices. Many entries compute the maximum as a count minus one,
    /// so a count of N gives 0..N-1. Those counts are read from ShapeModelFactory4D once, while the
    /// catalog initializes.
    /// </summary>
    private static ShapeAutomationParameterDefinition Enum(
        string id,
        string displayName,
        ShapeAutomationParameterGroup group,
        float minValue,
        float maxValue,
        float defaultValue,
        ShapeAutomationUpdatePolicy updatePolicy,
        ShapeAutomationExportSupport exportSupport,
        string description,
        Func<Shape4DType, bool> supportPredicate = null)
    {
        // The first flag is false here, the same as for Bool and Discrete.
        return new ShapeAutomationParameterDefinition(id, displayName, group, ShapeAutomationValueKind.Enum, minValue, maxValue, defaultValue, updatePolicy, exportSupport, false, true, description, supportPredicate);
    }

    /// <summary>
    /// Always uses a 0..1 range and maps the default true to 1 and false to 0; callers cannot
    /// choose the range.
    /// </summary>
    private static ShapeAutomationParameterDefinition Bool(
        string id,
        string displayName,
        ShapeAutomationParameterGroup group,
        bool defaultValue,
        ShapeAutomationUpdatePolicy updatePolicy,
        ShapeAutomationExportSupport exportSupport,
        string description,
        Func<Shape4DType, bool> supportPredicate = null)
    {
        // The default is stored as a float like every other kind, so code reading a Bool default
        // compares against 0 and 1.
        return new ShapeAutomationParameterDefinition(id, displayName, group, ShapeAutomationValueKind.Bool, 0f, 1f, defaultValue ? 1f : 0f, updatePolicy, exportSupport, false, true, description, supportPredicate);
    }

    /// <summary>
    /// Takes no range or default from the caller: it always uses 0..1 with default 0.
    /// texture.selection is the only entry built with it.
    /// </summary>
    private static ShapeAutomationParameterDefinition Discrete(
        string id,
        string displayName,
        ShapeAutomationParameterGroup group,
        ShapeAutomationUpdatePolicy updatePolicy,
        ShapeAutomationExportSupport exportSupport,
        string description,
        Func<Shape4DType, bool> supportPredicate = null)
    {
        // Same flags as Enum and Bool: false, true.
        return new ShapeAutomationParameterDefinition(id, displayName, group, ShapeAutomationValueKind.Discrete, 0f, 1f, 0f, updatePolicy, exportSupport, false, true, description, supportPredicate);
    }

    /// <summary>
    /// The default always equals minValue, the update policy is KeyframeOnly, export is BakedExport
    /// and there is no support predicate. The second flag is false, unlike every non-Future
    /// factory. coxeter.stellation, coxeter.truncation and meshPrism.extrusion are built with this
    /// factory.
    /// </summary>
    private static ShapeAutomationParameterDefinition FutureFloat(string id, string displayName, ShapeAutomationParameterGroup group, float minValue, float maxValue, string description)
    {
        // No predicate argument is passed, so the constructor's own default for that parameter
        // applies.
        return new ShapeAutomationParameterDefinition(id, displayName, group, ShapeAutomationValueKind.Float, minValue, maxValue, minValue, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, true, false, description);
    }

    /// <summary>
    /// Behaves exactly like FutureFloat but with value kind Integer.
    /// </summary>
    private static ShapeAutomationParameterDefinition FutureInteger(string id, string displayName, ShapeAutomationParameterGroup group, float minValue, float maxValue, string description)
    {
        return new ShapeAutomationParameterDefinition(id, displayName, group, ShapeAutomationValueKind.Integer, minValue, maxValue, minValue, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, true, false, description);
    }

    /// <summary>
    /// Support predicate for the three continuity entries: geometry.smoothSurface,
    /// geometry.meshContinuity and geometry.colorContinuity. It returns true only for the shape
    /// types listed and false for every other Shape4DType value.
    /// </summary>
    private static bool SupportsMeshContinuityShape(Shape4DType shape)
    {
        // A plain chain of equality tests; the order of the comparisons does not affect the
        // result.
        return shape == Shape4DType.Duocylinder ||
               shape == Shape4DType.SuperDuocylinder ||
               shape == Shape4DType.BraidedDuocylinder ||
               shape == Shape4DType.Sphere4D ||
               shape == Shape4DType.Ball4D ||
               shape == Shape4DType.Ellipsoid4D ||
               shape == Shape4DType.Superellipsoid4D ||
               shape == Shape4DType.Torisphere ||
               shape == Shape4DType.HopfTorusFamily ||
               shape == Shape4DType.Spherinder ||
               shape == Shape4DType.TwistedTorus4D ||
               shape == Shape4DType.Tiger ||
               shape == Shape4DType.ThreeTorus ||
               shape == Shape4DType.MoebiusTube ||
               shape == Shape4DType.WelsatecSurface ||
               shape == Shape4DType.SpunTrefoil ||
               shape == Shape4DType.Cubinder ||
               shape == Shape4DType.HopfFibration ||
               shape == Shape4DType.CliffordTorus ||
                shape == Shape4DType.KleinBottle ||
                shape == Shape4DType.TwistorField;
    }

    /// <summary>
    /// Flags are combined with bitwise OR. TransformExport and BakedExport are both supersets of
    /// BasicExport. All three fields must stay above baseParameters, whose initializer reads them.
    /// </summary>
    private static readonly ShapeAutomationExportSupport BasicExport = ShapeAutomationExportSupport.JsonCsv | ShapeAutomationExportSupport.PngSequence | ShapeAutomationExportSupport.BlenderBridge;
    /// <summary>
    /// BasicExport plus Gltf. transform.scale is the only entry that uses it.
    /// </summary>
    private static readonly ShapeAutomationExportSupport TransformExport = BasicExport | ShapeAutomationExportSupport.Gltf;
    /// <summary>
    /// BasicExport plus BakedMeshSequence and AlembicUsd. Geometry, SDF slice and advanced
    /// generator entries use it, as do all Future* entries.
    /// </summary>
    private static readonly ShapeAutomationExportSupport BakedExport = BasicExport | ShapeAutomationExportSupport.BakedMeshSequence | ShapeAutomationExportSupport.AlembicUsd;

    /// <summary>
    /// Hand-written entries, grouped by section. Enum defaults are indices: rotation.auto.plane
    /// defaults to 4, which is YW in the zero-based list XY, XZ, XW, YZ, YW, ZW. The planeMask
    /// range 1..63 spans the six bits, and its default 52 is 4 + 16 + 32, meaning XW, YW and ZW.
    /// coxeter.activeMask is 1..15 over four nodes; its default 3 sets nodes 0 and 1. The honeycomb
    /// lattice default is computed by calling GetHoneycombLatticeIndex during initialization.
    /// </summary>
    private static readonly ShapeAutomationParameterDefinition[] baseParameters =
    {
        Float("transform.scale", "Scale", ShapeAutomationParameterGroup.Transform, 0.1f, 3f, 1f, ShapeAutomationUpdatePolicy.Continuous, TransformExport, "Object scale."),
        Bool("transform.visibility", "Visible", ShapeAutomationParameterGroup.Transform, true, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Object visibility."),
        Float("transform.opacity", "Opacity", ShapeAutomationParameterGroup.Transform, 0f, 1f, 1f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Object opacity."),

        Bool("rotation.auto.enabled", "Auto Rotate", ShapeAutomationParameterGroup.Rotation4D, false, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Auto-rotation on/off."),
        Float("rotation.auto.speed", "Auto Rotate Speed", ShapeAutomationParameterGroup.Rotation4D, 0f, 4f, 1f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Auto-rotation speed."),
        Enum("rotation.auto.plane", "Auto Rotate Plane", ShapeAutomationParameterGroup.Rotation4D, 0f, 5f, 4f, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Rotation plane index: XY, XZ, XW, YZ, YW, ZW."),
        Bool("rotation.wander.enabled", "Wander Rotate", ShapeAutomationParameterGroup.Rotation4D, false, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Randomized auto-rotation on/off."),
        Float("rotation.wander.minSpeed", "Wander Min Speed", ShapeAutomationParameterGroup.Rotation4D, 0f, 4f, 0.18f, ShapeAutomationUpdatePolicy.Throttled, BasicExport, "Lower bound for wander rotation speed."),
        Float("rotation.wander.maxSpeed", "Wander Max Speed", ShapeAutomationParameterGroup.Rotation4D, 0f, 4f, 3.35f, ShapeAutomationUpdatePolicy.Throttled, BasicExport, "Upper bound for wander rotation speed."),
        Float("rotation.wander.minColorSpeed", "Wander Min Color Speed", ShapeAutomationParameterGroup.Rotation4D, 0f, 2f, 0.15f, ShapeAutomationUpdatePolicy.Throttled, BasicExport, "Lower bound for wander color speed."),
        Float("rotation.wander.maxColorSpeed", "Wander Max Color Speed", ShapeAutomationParameterGroup.Rotation4D, 0f, 2f, 2f, ShapeAutomationUpdatePolicy.Throttled, BasicExport, "Upper bound for wander color speed."),
        Enum("rotation.wander.planeMask", "Wander Plane Set", ShapeAutomationParameterGroup.Rotation4D, 1f, 63f, 52f, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Allowed Wander rotation planes as a bitmask: 1 XY, 2 XZ, 4 XW, 8 YZ, 16 YW, 32 ZW. Default uses W-plane folds only; add values to include ordinary 3D planes."),
        Bool("rotation.wander.plane.xy", "Wander Plane XY", ShapeAutomationParameterGroup.Rotation4D, true, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Allow Wander automation to choose the XY plane."),
        Bool("rotation.wander.plane.xz", "Wander Plane XZ", ShapeAutomationParameterGroup.Rotation4D, true, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Allow Wander automation to choose the XZ plane."),
        Bool("rotation.wander.plane.xw", "Wander Plane XW", ShapeAutomationParameterGroup.Rotation4D, true, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Allow Wander automation to choose the XW plane."),
        Bool("rotation.wander.plane.yz", "Wander Plane YZ", ShapeAutomationParameterGroup.Rotation4D, true, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Allow Wander automation to choose the YZ plane."),
        Bool("rotation.wander.plane.yw", "Wander Plane YW", ShapeAutomationParameterGroup.Rotation4D, true, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Allow Wander automation to choose the YW plane."),
        Bool("rotation.wander.plane.zw", "Wander Plane ZW", ShapeAutomationParameterGroup.Rotation4D, true, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Allow Wander automation to choose the ZW plane."),

        Bool("geometry.smoothSurface", "Smooth Surface", ShapeAutomationParameterGroup.Geometry, false, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Smooth-surface presentation on/off for supported continuous shapes.", SupportsMeshContinuityShape),
        Float("geometry.meshContinuity", "Mesh Continuity", ShapeAutomationParameterGroup.Geometry, 0f, 1f, 0.72f, ShapeAutomationUpdatePolicy.Throttled, BakedExport, "Surface mesh continuity.", SupportsMeshContinuityShape),
        Float("geometry.colorContinuity", "Surface Color Gradient", ShapeAutomationParameterGroup.Geometry, 0f, 1f, 0.2f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Surface color gradient continuity.", SupportsMeshContinuityShape),
        Integer("geometry.duoprism.p", "Duoprism P", ShapeAutomationParameterGroup.Geometry, 3f, 24f, 5f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Custom duoprism p side count.", shape => shape == Shape4DType.DuoprismCustom),
        Integer("geometry.duoprism.q", "Duoprism Q", ShapeAutomationParameterGroup.Geometry, 3f, 24f, 7f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Custom duoprism q side count.", shape => shape == Shape4DType.DuoprismCustom),
        Integer("geometry.zonotope.generatorCount", "Zonotope Generators", ShapeAutomationParameterGroup.Geometry, 4f, 6f, 4f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded zonotope generator count.", ShapeModelFactory4D.IsCustomZonotopeAuthoringShape),
        Float("geometry.zonotope.spread", "Zonotope Spread", ShapeAutomationParameterGroup.Geometry, 0.72f, 1.36f, 1f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded zonotope generator spread.", ShapeModelFactory4D.IsCustomZonotopeAuthoringShape),
        Float("geometry.zonotope.wShear", "Zonotope W Shear", ShapeAutomationParameterGroup.Geometry, -0.32f, 0.32f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded zonotope W-axis shear.", ShapeModelFactory4D.IsCustomZonotopeAuthoringShape),
        Enum("geometry.sweep.pathPreset", "Sweep Path Preset", ShapeAutomationParameterGroup.Geometry, 0f, ShapeModelFactory4D.SweepTubePathPresetCount - 1f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded closed 4D sweep path preset.", ShapeModelFactory4D.IsCustomSweepTubeAuthoringShape),
        Integer("geometry.sweep.pathSegments", "Sweep Path Segments", ShapeAutomationParameterGroup.Geometry, 12f, 40f, 28f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded closed-path segment count for the 4D sweep tube.", ShapeModelFactory4D.IsCustomSweepTubeAuthoringShape),
        Integer("geometry.sweep.radialSegments", "Sweep Radial Segments", ShapeAutomationParameterGroup.Geometry, 6f, 16f, 10f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded radial segment count for the 4D sweep tube.", ShapeModelFactory4D.IsCustomSweepTubeAuthoringShape),
        Float("geometry.sweep.radius", "Sweep Radius", ShapeAutomationParameterGroup.Geometry, 0.05f, 0.24f, 0.14f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded tube radius for the 4D sweep authoring route.", ShapeModelFactory4D.IsCustomSweepTubeAuthoringShape),
        Float("geometry.sweep.wWarp", "Sweep W Warp", ShapeAutomationParameterGroup.Geometry, 0.16f, 0.58f, 0.34f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded W-axis warp amplitude for the 4D sweep authoring route.", ShapeModelFactory4D.IsCustomSweepTubeAuthoringShape),
        Enum("geometry.convexHull.preset", "Convex Hull Preset", ShapeAutomationParameterGroup.Geometry, 0f, ShapeModelFactory4D.ConvexHullPresetCount - 1f, 2f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded convex-hull point-cloud preset.", ShapeModelFactory4D.IsCustomConvexHullAuthoringShape),
        Float("geometry.convexHull.spread", "Convex Hull Spread", ShapeAutomationParameterGroup.Geometry, 0.72f, 1.36f, 1f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded convex-hull point-cloud spread.", ShapeModelFactory4D.IsCustomConvexHullAuthoringShape),
        Float("geometry.convexHull.wStretch", "Convex Hull W Stretch", ShapeAutomationParameterGroup.Geometry, 0.72f, 1.36f, 1f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded convex-hull W-axis stretch.", ShapeModelFactory4D.IsCustomConvexHullAuthoringShape),
        Enum("geometry.polyhedral.family", "Polyhedral Base", ShapeAutomationParameterGroup.Geometry, 0f, 1f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded base-family selection for custom polyhedral cone and suspension authoring.", ShapeModelFactory4D.IsCustomPolyhedralAuthoringShape),
        Float("geometry.polyhedral.scale", "Polyhedral Scale", ShapeAutomationParameterGroup.Geometry, 0.62f, 1.12f, 0.82f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded normalized base scale for custom polyhedral cone and suspension authoring.", ShapeModelFactory4D.IsCustomPolyhedralAuthoringShape),
        Float("geometry.polyhedral.halfLengthW", "Polyhedral W Height", ShapeAutomationParameterGroup.Geometry, 0.72f, 1.28f, 0.95f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded W-axis apex height for custom polyhedral cone and suspension authoring.", ShapeModelFactory4D.IsCustomPolyhedralAuthoringShape),
        Enum("geometry.customImport.mode", "Custom Import Mode", ShapeAutomationParameterGroup.Geometry, 0f, ShapeModelFactory4D.CustomImportMeshModeCount - 1f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded imported OBJ mesh mode: prism, cone, or suspension.", shape => shape == Shape4DType.Custom),
        Float("geometry.customImport.scale", "Custom Import Scale", ShapeAutomationParameterGroup.Geometry, 0.62f, 1.16f, 0.86f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded normalized scale for imported OBJ mesh authoring.", shape => shape == Shape4DType.Custom),
        Float("geometry.customImport.halfLengthW", "Custom Import W Extent", ShapeAutomationParameterGroup.Geometry, 0.36f, 0.96f, 0.56f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded W-axis extent for imported OBJ prism, cone, and suspension authoring.", shape => shape == Shape4DType.Custom),
        Enum("geometry.halfspace.family", "Halfspace Family", ShapeAutomationParameterGroup.Geometry, 0f, ShapeModelFactory4D.HalfspaceFamilyCount - 1f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded halfspace family selection.", ShapeModelFactory4D.IsCustomHalfspaceAuthoringShape),
        Float("geometry.halfspace.offset", "Halfspace Offset", ShapeAutomationParameterGroup.Geometry, 0.85f, 1.2f, 1f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded support-plane offset for the halfspace authoring route.", ShapeModelFactory4D.IsCustomHalfspaceAuthoringShape),
        Float("geometry.halfspace.skew", "Halfspace Skew", ShapeAutomationParameterGroup.Geometry, -0.18f, 0.18f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded linear skew for the halfspace authoring route.", ShapeModelFactory4D.IsCustomHalfspaceAuthoringShape),
        Integer("geometry.honeycomb.extent", "Honeycomb Extent", ShapeAutomationParameterGroup.Geometry, 1f, 3f, 1f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Finite honeycomb preview extent.", GeometryManager.IsHoneycombPreviewShape),
        Float("geometry.honeycomb.spacing", "Honeycomb Cell Gap", ShapeAutomationParameterGroup.Geometry, 0.45f, 5f, 2.25f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Finite honeycomb preview cell separation.", GeometryManager.IsHoneycombPreviewShape),
        Enum("geometry.honeycomb.lattice", "Honeycomb Lattice", ShapeAutomationParameterGroup.Geometry, 0f, ShapeModelFactory4D.HoneycombLatticeCount - 1f, ShapeModelFactory4D.GetHoneycombLatticeIndex(HoneycombLattice4D.Tesseractic), ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded regular 4D honeycomb lattice selection.", GeometryManager.IsHoneycombPreviewShape),
        Enum("geometry.honeycomb.focusPreset", "Honeycomb Focus", ShapeAutomationParameterGroup.Geometry, 0f, ShapeModelFactory4D.HoneycombNeighborhoodPresetCount - 1f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded honeycomb focus preset for local-window origin and crop spans.", GeometryManager.IsHoneycombPreviewShape),
        Enum("geometry.honeycomb.slicePreset", "Honeycomb Slice", ShapeAutomationParameterGroup.Geometry, 0f, ShapeModelFactory4D.HoneycombSlicePresetCount - 1f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded honeycomb slice-W preset for visible cross-sections.", GeometryManager.IsHoneycombPreviewShape),
        Enum("geometry.honeycomb.originPreset", "Honeycomb Origin", ShapeAutomationParameterGroup.Geometry, 0f, ShapeModelFactory4D.HoneycombOriginPresetCount - 1f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Translated bounded local-window origin preset.", GeometryManager.IsHoneycombPreviewShape),
        Integer("geometry.honeycomb.originX", "Honeycomb Origin X", ShapeAutomationParameterGroup.Geometry, -3f, 3f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded honeycomb local-window origin X coordinate.", GeometryManager.IsHoneycombPreviewShape),
        Integer("geometry.honeycomb.originY", "Honeycomb Origin Y", ShapeAutomationParameterGroup.Geometry, -3f, 3f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded honeycomb local-window origin Y coordinate.", GeometryManager.IsHoneycombPreviewShape),
        Integer("geometry.honeycomb.originZ", "Honeycomb Origin Z", ShapeAutomationParameterGroup.Geometry, -3f, 3f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded honeycomb local-window origin Z coordinate.", GeometryManager.IsHoneycombPreviewShape),
        Integer("geometry.honeycomb.originW", "Honeycomb Origin W", ShapeAutomationParameterGroup.Geometry, -3f, 3f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded honeycomb local-window origin W coordinate.", GeometryManager.IsHoneycombPreviewShape),
        Integer("geometry.honeycomb.axisExtentX", "Honeycomb Axis X", ShapeAutomationParameterGroup.Geometry, 1f, 3f, 1f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded honeycomb local-window crop span on the X axis.", GeometryManager.IsHoneycombPreviewShape),
        Integer("geometry.honeycomb.axisExtentY", "Honeycomb Axis Y", ShapeAutomationParameterGroup.Geometry, 1f, 3f, 1f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded honeycomb local-window crop span on the Y axis.", GeometryManager.IsHoneycombPreviewShape),
        Integer("geometry.honeycomb.axisExtentZ", "Honeycomb Axis Z", ShapeAutomationParameterGroup.Geometry, 1f, 3f, 1f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded honeycomb local-window crop span on the Z axis.", GeometryManager.IsHoneycombPreviewShape),
        Integer("geometry.honeycomb.axisExtentW", "Honeycomb Axis W", ShapeAutomationParameterGroup.Geometry, 1f, 3f, 1f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded honeycomb local-window crop span on the W axis.", GeometryManager.IsHoneycombPreviewShape),
        Enum("geometry.coxeter.preset", "Coxeter Preset", ShapeAutomationParameterGroup.Geometry, 0f, ShapeModelFactory4D.FiniteCoxeterPresetCount - 1f, 1f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Unified finite Coxeter/Wythoff preset selector, including exact H4 and regular-star overlays where proven.", ShapeModelFactory4D.IsFiniteCoxeterAuthoringShape),
        Enum("geometry.coxeter.diagram", "Legacy Coxeter Diagram", ShapeAutomationParameterGroup.Geometry, 0f, ShapeModelFactory4D.CustomCoxeterDiagramCount - 1f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Legacy compatibility diagram selector for older custom Coxeter profiles.", ShapeModelFactory4D.IsCustomCoxeterAuthoringShape),
        Integer("geometry.coxeter.activeMask", "Active Node Mask", ShapeAutomationParameterGroup.Geometry, 1f, 15f, 3f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Bounded active-node bitmask for Custom and finite-general Coxeter/Wythoff routes (nodes 0-3).", ShapeModelFactory4D.IsCoxeterActiveNodeAuthoringShape),
        Integer("geometry.coxeter.m01", "Coxeter m01", ShapeAutomationParameterGroup.Geometry, 2f, 48f, 3f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Finite Coxeter matrix bond order m01.", ShapeModelFactory4D.IsFiniteCoxeterAuthoringShape),
        Integer("geometry.coxeter.m02", "Coxeter m02", ShapeAutomationParameterGroup.Geometry, 2f, 48f, 2f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Finite Coxeter matrix bond order m02.", ShapeModelFactory4D.IsFiniteCoxeterAuthoringShape),
        Integer("geometry.coxeter.m03", "Coxeter m03", ShapeAutomationParameterGroup.Geometry, 2f, 48f, 2f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Finite Coxeter matrix bond order m03.", ShapeModelFactory4D.IsFiniteCoxeterAuthoringShape),
        Integer("geometry.coxeter.m12", "Coxeter m12", ShapeAutomationParameterGroup.Geometry, 2f, 48f, 3f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Finite Coxeter matrix bond order m12.", ShapeModelFactory4D.IsFiniteCoxeterAuthoringShape),
        Integer("geometry.coxeter.m13", "Coxeter m13", ShapeAutomationParameterGroup.Geometry, 2f, 48f, 2f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Finite Coxeter matrix bond order m13.", ShapeModelFactory4D.IsFiniteCoxeterAuthoringShape),
        Integer("geometry.coxeter.m23", "Coxeter m23", ShapeAutomationParameterGroup.Geometry, 2f, 48f, 4f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Finite Coxeter matrix bond order m23.", ShapeModelFactory4D.IsFiniteCoxeterAuthoringShape),
        Integer("geometry.coxeter.general.m01", "General Coxeter m01", ShapeAutomationParameterGroup.Geometry, 2f, 48f, 3f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Finite-general Coxeter edge order m01 for chain/branch preview authoring.", ShapeModelFactory4D.IsGeneralCoxeterWythoffPreviewShape),
        Integer("geometry.coxeter.general.m12", "General Coxeter m12", ShapeAutomationParameterGroup.Geometry, 2f, 48f, 3f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Finite-general Coxeter edge order m12 for chain/branch preview authoring.", ShapeModelFactory4D.IsGeneralCoxeterWythoffPreviewShape),
        Integer("geometry.coxeter.general.m23", "General Coxeter m23/m13", ShapeAutomationParameterGroup.Geometry, 2f, 48f, 4f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Finite-general Coxeter third edge order (m23 for chains, m13 for D4 branches).", ShapeModelFactory4D.IsGeneralCoxeterWythoffPreviewShape),
        Enum("geometry.polytopeSlice.source", "Polytope Slice Source", ShapeAutomationParameterGroup.Geometry, 0f, ShapeModelFactory4D.PolytopeSliceSourceCount - 1f, 3f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Cell-aware slice source index across the full runtime Coxeter source set, including active-node-generated uniforms and regular stars.", ShapeModelFactory4D.IsPolytopeSliceShape),

        Float("sdf.sliceW", "Slice W", ShapeAutomationParameterGroup.SdfSlice, -1.5f, 1.5f, 0f, ShapeAutomationUpdatePolicy.Throttled, BakedExport, "Fixed-w SDF or polytope slice position.", ShapeModelFactory4D.SupportsFixedWSliceControls),
        Float("sdf.thickness", "Slice Thickness", ShapeAutomationParameterGroup.SdfSlice, 0.035f, 0.36f, 0.12f, ShapeAutomationUpdatePolicy.Throttled, BakedExport, "SDF shell or polytope slice ribbon thickness.", ShapeModelFactory4D.SupportsFixedWSliceControls),
        Integer("sdf.gridResolution", "SDF Grid", ShapeAutomationParameterGroup.SdfSlice, 6f, 20f, 12f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "SDF slice grid resolution.", ShapeModelFactory4D.IsSdfSliceShape),

        Bool("faces.visible", "Faces Visible", ShapeAutomationParameterGroup.Faces, true, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Face rendering on/off."),
        Float("faces.hue", "Face Hue", ShapeAutomationParameterGroup.Faces, 0f, 1f, 0.73f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Face hue."),
        Float("faces.grayscale", "Face Grayscale", ShapeAutomationParameterGroup.Faces, 0f, 1f, 0.18f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Face desaturation amount."),
        Float("faces.value", "Face Brightness", ShapeAutomationParameterGroup.Faces, 0f, 1f, 0.88f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Face brightness."),
        Float("faces.alpha", "Face Alpha", ShapeAutomationParameterGroup.Faces, 0f, 1f, 0.72f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Face alpha."),
        Enum("faces.effectMode", "Face Effect", ShapeAutomationParameterGroup.Faces, 0f, 17f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Off, hue orbit, strobe, pastel, prismatic, ramp, palette, iridescent, contour, hologram, heatmap, metal, glass, moire, starfield, cellular, checker, or spectral filament effects."),
        Float("effects.speed", "Effect Speed", ShapeAutomationParameterGroup.Faces, 0f, 4f, 1f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Shared face, edge, and vertex effect animation speed."),

        Bool("edges.visible", "Edges Visible", ShapeAutomationParameterGroup.Edges, false, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Edge rendering on/off."),
        Float("edges.thickness", "Edge Thickness", ShapeAutomationParameterGroup.Edges, 0.02f, 2.5f, 1f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Edge thickness multiplier."),
        Float("edges.hue", "Edge Hue", ShapeAutomationParameterGroup.Edges, 0f, 1f, 0.58f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Edge hue."),
        Float("edges.grayscale", "Edge Grayscale", ShapeAutomationParameterGroup.Edges, 0f, 1f, 0.08f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Edge desaturation amount."),
        Float("edges.value", "Edge Brightness", ShapeAutomationParameterGroup.Edges, 0f, 1f, 1f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Edge brightness."),
        Float("edges.effectSpeed", "Edge FX Speed", ShapeAutomationParameterGroup.Edges, 0f, 4f, 1f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Pulse, prism, spectrum, and edge effect animation speed."),
        Bool("edges.disco.enabled", "Spectrum Edges", ShapeAutomationParameterGroup.Edges, false, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "spectrum edge colors on/off."),
        Enum("edges.visibilityMode", "Edge View Mode", ShapeAutomationParameterGroup.Edges, 0f, 2f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "All, back-layer, or front-layer edge view."),
        Enum("edges.effectMode", "Edge Effect", ShapeAutomationParameterGroup.Edges, 0f, 17f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Off, pulse, prismatic strobe, spectrum, electric, plasma, fire, flow dashes, neon, energy beam, lightning, comet, dotted chase, circuit, braid, glass fiber, embers, or spectral filament."),

        Bool("vertices.visible", "Vertices Visible", ShapeAutomationParameterGroup.Vertices, false, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Vertex rendering on/off."),
        Float("vertices.size", "Vertex Size", ShapeAutomationParameterGroup.Vertices, 0.05f, 10f, 1f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Vertex size multiplier."),
        Float("vertices.hue", "Vertex Hue", ShapeAutomationParameterGroup.Vertices, 0f, 1f, 0.08f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Vertex hue."),
        Float("vertices.grayscale", "Vertex Grayscale", ShapeAutomationParameterGroup.Vertices, 0f, 1f, 0.04f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Vertex desaturation amount."),
        Float("vertices.value", "Vertex Brightness", ShapeAutomationParameterGroup.Vertices, 0f, 1f, 1f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Vertex brightness."),
        Float("vertices.alpha", "Vertex Opacity", ShapeAutomationParameterGroup.Vertices, 0f, 1f, 1f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "Vertex marker opacity."),
        Float("vertices.trailLifetime", "Trail Lifetime", ShapeAutomationParameterGroup.Vertices, 0.04f, 2.5f, 0.24f, ShapeAutomationUpdatePolicy.Continuous, BasicExport, "How long vertex trails remain visible."),
        Enum("vertices.effectMode", "Vertex Effect", ShapeAutomationParameterGroup.Vertices, 0f, 10f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Off, glow, pulse, sparkle, halos, orbit, beacon, trail, comet, burst, or constellation vertex effects."),

        Discrete("texture.selection", "Texture Selection", ShapeAutomationParameterGroup.Textures, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Discrete selected texture id/index; named presets include Liquid Silver, Brushed Steel, White Marble, Carbon Fiber, Neon Grid, and Spectral Filament."),
        Bool("texture.neonGrid.enabled", "Neon Grid Texture", ShapeAutomationParameterGroup.Textures, false, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Apply or clear the Neon Grid surface texture."),
        Bool("texture.spectralFilament.enabled", "Spectral Filament Texture", ShapeAutomationParameterGroup.Textures, false, ShapeAutomationUpdatePolicy.KeyframeOnly, BasicExport, "Apply or clear the Spectral Filament surface preset."),

        FutureFloat("coxeter.stellation", "Coxeter Stellation", ShapeAutomationParameterGroup.AdvancedGenerators, 0f, 1f, "Future star-polychoron/Coxeter stellation control."),
        FutureFloat("coxeter.truncation", "Coxeter Truncation", ShapeAutomationParameterGroup.AdvancedGenerators, 0f, 1f, "Future Wythoff/Coxeter truncation control."),
        Integer("fractal.iterations", "Fractal Iterations", ShapeAutomationParameterGroup.AdvancedGenerators, 1f, 32f, 10f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Quaternion fractal iteration count.", ShapeModelFactory4D.IsQuaternionFractalSdfShape),
        Float("fractal.bailout", "Fractal Bailout", ShapeAutomationParameterGroup.AdvancedGenerators, 0.5f, 16f, 4f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Quaternion fractal bailout threshold.", ShapeModelFactory4D.IsQuaternionFractalSdfShape),
        Enum("fractal.preset", "Fractal Preset", ShapeAutomationParameterGroup.AdvancedGenerators, 0f, ShapeModelFactory4D.SdfFractalPresetCount - 1f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Quaternion fractal preset selector for distinct Julia and Mandelbrot slice families.", ShapeModelFactory4D.IsQuaternionFractalSdfShape),
        Float("csg.blend", "CSG Blend", ShapeAutomationParameterGroup.AdvancedGenerators, 0f, 0.5f, 0.18f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Smooth CSG blend amount.", ShapeModelFactory4D.IsCsgSdfShape),
        Enum("csg.preset", "CSG Preset", ShapeAutomationParameterGroup.AdvancedGenerators, 0f, ShapeModelFactory4D.SdfCsgPresetCount - 1f, 0f, ShapeAutomationUpdatePolicy.KeyframeOnly, BakedExport, "Operand preset selector for bounded SDF CSG slice families.", ShapeModelFactory4D.IsCsgSdfShape),
        FutureFloat("meshPrism.extrusion", "Mesh Prism Extrusion", ShapeAutomationParameterGroup.AdvancedGenerators, 0f, 3f, "Future arbitrary 3D mesh prism extrusion.")
    };

    /// <summary>
    /// Must come after baseParameters and the export masks, since BuildParameterCatalog reads them.
    /// It holds the base entries plus 2004 generated entries.
    /// </summary>
    private static readonly ShapeAutomationParameterDefinition[] parameters = BuildParameterCatalog();

    /// <summary>
    /// Must stay the last field, because BuildLookup reads parameters; declared earlier, it would
    /// see null and the type initializer would fail.
    /// </summary>
    private static readonly Dictionary<string, ShapeAutomationParameterDefinition> parameterById = BuildLookup();
}
