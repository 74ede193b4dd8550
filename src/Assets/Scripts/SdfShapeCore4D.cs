/*
 * Builds and evaluates 4D signed distance shapes, and stores a sampled 3D grid of one w slice of
 * such a shape. SdfShape4D wraps a delegate as a leaf. SdfCsgNode4D combines two shapes by union,
 * difference or intersection, with optional smoothing, so nodes form a tree. The two settings
 * structs clamp every input into fixed ranges when they are constructed. SdfSliceField4D copies
 * the samples the caller passes in and checks their count against the grid size. It then computes
 * sign and range statistics once, which its query properties read.
 */
using System;
using UnityEngine;

public sealed class SdfSliceField4D
{
    private readonly float[] samples;

    public SdfSliceField4D(ISdfShape4D shape, SdfSliceSettings4D settings, float[] samples)
    {
        // A default-initialized struct skips its constructor and has gridResolution 0. Passing the
        // fields through the constructor again clamps it to at least 6, so Step never divides by
        // zero.
        Settings = new SdfSliceSettings4D(
            settings.sliceW,
            settings.thickness,
            settings.gridResolution,
            settings.halfExtent,
            settings.maxCells);
        ShapeDisplayName = shape != null ? shape.DisplayName : "SDF Field";
        Resolution = Settings.gridResolution;
        // There is one more grid point than cells per axis. For example, resolution 12 gives 13
        // points per axis and 13³ = 2197 samples.
        PointsPerAxis = Resolution + 1;
        HalfExtent = Settings.halfExtent;
        // Step is the spacing between grid points. For example, halfExtent 1.25 and resolution 12
        // give 2.5 / 12 ≈ 0.208.
        Step = HalfExtent * 2f / Resolution;
        // The array is cloned, so later writes to the caller's array cannot desync the stats. A
        // null array becomes empty and then fails the length check, because PointsPerAxis is at
        // least 7.
        this.samples = samples != null ? (float[])samples.Clone() : Array.Empty<float>();

        if (this.samples.Length != PointsPerAxis * PointsPerAxis * PointsPerAxis)
        {
            throw new ArgumentException(
                "SDF slice field sample count does not match its grid resolution.",
                nameof(samples));
        }

        ComputeStats();
    }

    public string ShapeDisplayName { get; }
    public SdfSliceSettings4D Settings { get; }
    public int Resolution { get; }
    public int PointsPerAxis { get; }
    public float HalfExtent { get; }
    public float Step { get; }
    public int SampleCount => samples.Length;
    public int FiniteSampleCount { get; private set; }
    public int NegativeSampleCount { get; private set; }
    public int PositiveSampleCount { get; private set; }
    public int ZeroSampleCount { get; private set; }
    public float MinValue { get; private set; }
    public float MaxValue { get; private set; }
    public System.Collections.Generic.IReadOnlyList<float> Samples => samples;
    /// <summary>
    /// Internal callers get the live array. Writes through it do not update the cached statistics.
    /// </summary>
    internal float[] RawSamples => samples;

    public bool HasFiniteSamples => FiniteSampleCount > 0;
    public bool HasInsideOutsideSamples => NegativeSampleCount > 0 && PositiveSampleCount > 0;

    public float GetSample(int x, int y, int z)
    {
        if (x < 0 || y < 0 || z < 0 ||
            x >= PointsPerAxis || y >= PointsPerAxis || z >= PointsPerAxis)
        {
            throw new ArgumentOutOfRangeException(nameof(x),
                "SDF sample coordinates must be inside the sampled grid.");
        }

        // The layout is x-major, with z varying fastest. For example, with 13 points per axis,
        // (1,2,3) maps to (1*13+2)*13+3 = 198.
        return samples[(x * PointsPerAxis + y) * PointsPerAxis + z];
    }

    public Vector4 GetPoint(int x, int y, int z)
    {
        if (x < 0 || y < 0 || z < 0 ||
            x >= PointsPerAxis || y >= PointsPerAxis || z >= PointsPerAxis)
        {
            throw new ArgumentOutOfRangeException(nameof(x),
                "SDF sample coordinates must be inside the sampled grid.");
        }

        // Index 0 maps to -HalfExtent and index Resolution maps to +HalfExtent. Every point lies
        // on the slice's w.
        return new Vector4(
            -HalfExtent + x * Step,
            -HalfExtent + y * Step,
            -HalfExtent + z * Step,
            Settings.sliceW);
    }

    /// <summary>
    /// Returns true only if some finite sample is at or below isoLevel and some finite sample is at
    /// or above it. Both tests are inclusive, so one sample exactly equal to isoLevel is enough. An
    /// empty or all-non-finite grid returns false.
    /// </summary>
    public bool HasIsoCrossing(float isoLevel)
    {
        bool hasBelow = false;
        bool hasAbove = false;
        for (int i = 0; i < samples.Length; i++)
        {
            float value = samples[i];
            if (float.IsNaN(value) || float.IsInfinity(value))
                continue;

            if (value <= isoLevel) hasBelow = true;
            if (value >= isoLevel) hasAbove = true;
            if (hasBelow && hasAbove) return true;
        }

        return false;
    }

    /// <summary>
    /// Runs once from the constructor. The counters are never reset, so a second call would double
    /// them.
    /// </summary>
    private void ComputeStats()
    {
        MinValue = float.PositiveInfinity;
        MaxValue = float.NegativeInfinity;
        for (int i = 0; i < samples.Length; i++)
        {
            float value = samples[i];
            if (float.IsNaN(value) || float.IsInfinity(value))
                continue;

            FiniteSampleCount++;
            MinValue = Mathf.Min(MinValue, value);
            MaxValue = Mathf.Max(MaxValue, value);

            // Values within ±1e-6 count as zero, so they add to neither the negative nor the
            // positive count. HasIsoCrossing uses exact comparisons instead.
            if (value < -1e-6f) NegativeSampleCount++;
            else if (value > 1e-6f) PositiveSampleCount++;
            else ZeroSampleCount++;
        }

        // With no finite samples, MinValue stays above MaxValue, which marks the range as empty.
        if (FiniteSampleCount == 0)
        {
            MinValue = float.PositiveInfinity;
            MaxValue = float.NegativeInfinity;
        }
    }
}

public readonly struct SdfSliceSettings4D
{
    public readonly float sliceW;
    public readonly float thickness;
    public readonly int gridResolution;
    public readonly float halfExtent;
    public readonly int maxCells;

    public SdfSliceSettings4D(
        float sliceW,
        float thickness,
        int gridResolution,
        float halfExtent,
        int maxCells)
    {
        // Each field is clamped independently. For example, a gridResolution of 50 becomes 20, and
        // a thickness of 0 becomes 0.035.
        this.sliceW = Mathf.Clamp(sliceW, -1.5f, 1.5f);
        this.thickness = Mathf.Clamp(thickness, 0.035f, 0.36f);
        this.gridResolution = Mathf.Clamp(gridResolution, 6, 20);
        this.halfExtent = Mathf.Clamp(halfExtent, 0.7f, 2.1f);
        this.maxCells = Mathf.Clamp(maxCells, 24, 320);
    }

    public static SdfSliceSettings4D DefaultFor(ISdfShape4D shape)
    {
        // A null shape falls back to a half extent of 1.25. The result is resolution 12 with 220
        // max cells at w = 0.
        float extent = shape != null ? shape.RecommendedHalfExtent : 1.25f;
        return new SdfSliceSettings4D(0f, 0.12f, 12, extent, 220);
    }
}

public readonly struct SdfAuthoringSettings4D
{
    public const int MinFractalIterations = 1;
    public const int MaxFractalIterations = 32;
    public const int DefaultFractalIterations = 10;
    public const float MinFractalBailout = 0.5f;
    public const float MaxFractalBailout = 16f;
    public const float DefaultFractalBailout = 4f;
    public const float MinCsgBlend = 0f;
    public const float MaxCsgBlend = 0.5f;
    public const float DefaultCsgBlend = 0.18f;

    public readonly int fractalIterations;
    public readonly float fractalBailout;
    public readonly float csgBlend;
    public readonly int fractalPresetIndex;
    public readonly int csgPresetIndex;

    public SdfAuthoringSettings4D(
        int fractalIterations,
        float fractalBailout,
        float csgBlend,
        int fractalPresetIndex = 0,
        int csgPresetIndex = 0)
    {
        this.fractalIterations = SanitizeFractalIterations(fractalIterations);
        this.fractalBailout = SanitizeFractalBailout(fractalBailout);
        this.csgBlend = SanitizeCsgBlend(csgBlend);
        // Preset indices are limited to 0, 1 or 2.
        this.fractalPresetIndex = Mathf.Clamp(fractalPresetIndex, 0, 2);
        this.csgPresetIndex = Mathf.Clamp(csgPresetIndex, 0, 2);
    }

    /// <summary>
    /// Builds a new value on each access, with both preset indices at 0.
    /// </summary>
    public static SdfAuthoringSettings4D Default =>
        new SdfAuthoringSettings4D(
            DefaultFractalIterations,
            DefaultFractalBailout,
            DefaultCsgBlend);

    /// <summary>
    /// These helpers are public so other types, such as SdfCsgNode4D, apply the same limits as the
    /// constructor.
    /// </summary>
    public static int SanitizeFractalIterations(int value)
    {
        return Mathf.Clamp(value, MinFractalIterations, MaxFractalIterations);
    }

    public static float SanitizeFractalBailout(float value)
    {
        return Mathf.Clamp(value, MinFractalBailout, MaxFractalBailout);
    }

    public static float SanitizeCsgBlend(float value)
    {
        return Mathf.Clamp(value, MinCsgBlend, MaxCsgBlend);
    }
}

public sealed class SdfShape4D : ISdfShape4D
{
    private readonly Func<Vector4, float> evaluator;

    public SdfShape4D(
        string displayName,
        float recommendedHalfExtent,
        Func<Vector4, float> evaluator)
    {
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? "SDF Shape" : displayName;
        // Uses the same 0.7 to 2.1 range that SdfSliceSettings4D applies to halfExtent.
        RecommendedHalfExtent = Mathf.Clamp(recommendedHalfExtent, 0.7f, 2.1f);
        this.evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
    }

    public string DisplayName { get; }
    public float RecommendedHalfExtent { get; }

    public float Evaluate(Vector4 point)
    {
        return evaluator(point);
    }
}

public sealed class SdfCsgNode4D : ISdfShape4D
{
    private readonly ISdfShape4D left;
    private readonly ISdfShape4D right;
    private readonly float blend;

    public SdfCsgNode4D(
        string displayName,
        SdfCsgOperation4D operation,
        ISdfShape4D left,
        ISdfShape4D right,
        float blend,
        float recommendedHalfExtent)
    {
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? "SDF CSG Node" : displayName;
        Operation = operation;
        this.left = left ?? throw new ArgumentNullException(nameof(left));
        this.right = right ?? throw new ArgumentNullException(nameof(right));
        // The blend is clamped to 0 to 0.5, the same limits as the authoring settings.
        this.blend = SdfAuthoringSettings4D.SanitizeCsgBlend(blend);
        RecommendedHalfExtent = Mathf.Clamp(recommendedHalfExtent, 0.7f, 2.1f);
        // Reads the cached NodeCount of child CSG nodes instead of walking them, and counts any
        // other shape as 1. For example, a union of a two-leaf difference and a leaf gives 1 + 3 +
        // 1 = 5.
        NodeCount = 1 + CountNodes(this.left) + CountNodes(this.right);
    }

    public string DisplayName { get; }
    public SdfCsgOperation4D Operation { get; }
    public float Blend => blend;
    public float RecommendedHalfExtent { get; }
    public ISdfShape4D Left => left;
    public ISdfShape4D Right => right;
    public int NodeCount { get; }

    public float Evaluate(Vector4 point)
    {
        // Both children are evaluated on every call, whatever the operation.
        float leftValue = left.Evaluate(point);
        float rightValue = right.Evaluate(point);
        switch (Operation)
        {
            case SdfCsgOperation4D.Union:
                return BlendMin(leftValue, rightValue, blend);
            case SdfCsgOperation4D.Difference:
                // Negating the right value turns its inside into outside, so the max keeps only
                // the part of left that lies outside right.
                return BlendMax(leftValue, -rightValue, blend);
            case SdfCsgOperation4D.Intersection:
                return BlendMax(leftValue, rightValue, blend);
            default:
                // An operation value outside the three named cases falls back to a hard union and
                // ignores the blend.
                return Mathf.Min(leftValue, rightValue);
        }
    }

    private static int CountNodes(ISdfShape4D shape)
    {
        return shape is SdfCsgNode4D csgNode ? csgNode.NodeCount : 1;
    }

    private static float SmoothMin(float a, float b, float k)
    {
        // h weights toward a when a is smaller. The Max guard prevents division by zero for tiny
        // k.
        float h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / Mathf.Max(0.0001f, k));
        // When |a-b| ≥ k, h clamps to 0 or 1 and the result equals the exact min. For example,
        // with a = b = 0 and k = 0.2, h = 0.5 and the result is 0 - 0.2*0.25 = -0.05.
        return Mathf.Lerp(b, a, h) - k * h * (1f - h);
    }

    private static float BlendMin(float a, float b, float k)
    {
        // Blends at or below 0.001, including the clamped minimum 0, use the exact min and keep
        // sharp edges.
        if (k <= 0.001f) return Mathf.Min(a, b);
        return SmoothMin(a, b, k);
    }

    private static float BlendMax(float a, float b, float k)
    {
        if (k <= 0.001f) return Mathf.Max(a, b);
        // The smooth max is built from the smooth min by negating both inputs and the result.
        return -SmoothMin(-a, -b, k);
    }
}
