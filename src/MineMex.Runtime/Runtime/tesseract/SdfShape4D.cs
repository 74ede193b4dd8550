/*
 * Builds signed-distance-style scalar fields over 4D points. Each public factory either wraps a
 * lambda in SdfShape4D with a display name and a float, or combines two or three such shapes in
 * SdfCsgNode4D nodes. Primitive scenes evaluate closed-form expressions directly. The quaternion
 * fractal scenes run an escape-time loop on every evaluation. The CSG scenes take their operands
 * from preset builders keyed by a preset index clamped to 0..2, and the shorter overloads only
 * forward fixed defaults (10 iterations, bailout 4, blend 0.18, preset 0) to the fullest overload.
 */
using System;
using UnityEngine;

/// <summary>
/// Built-in residue-3 SDF volume scenes for research comparison.
/// Each factory constructs a self-contained implementation of <see cref="ISdfShape4D"/>.
/// </summary>
public static class SdfShapeLibrary4D
{
    /// <summary>4D hypersphere (radius 0.92). </summary>
    public static ISdfShape4D CreateSphere()
    {
        // Euclidean length over all four axes minus 0.92, so the origin gives -0.92 and a point at
        // distance 1.25 gives 0.33; this is an exact distance.
        return new SdfShape4D(
            "SDF Sphere Slice",
            1.25f,
            p => Mathf.Sqrt(p.x * p.x + p.y * p.y + p.z * p.z + p.w * p.w) - 0.92f);
    }

    /// <summary>Axis-weighted ellipsoid in 4D.</summary>
    public static ISdfShape4D CreateEllipsoid()
    {
        return new SdfShape4D(
            "SDF Ellipsoid Slice",
            1.45f,
            p =>
            {
                // Dividing each axis by its semi-axis turns the ellipsoid into a unit sphere, so
                // the zero set has semi-axes 1.12, 0.78, 0.96 and 0.58; the result is a scaled
                // length rather than a true Euclidean distance, and it grows fastest along w
                // because 0.58 is the smallest divisor.
                float dx = p.x / 1.12f;
                float dy = p.y / 0.78f;
                float dz = p.z / 0.96f;
                float dw = p.w / 0.58f;
                return Mathf.Sqrt(dx * dx + dy * dy + dz * dz + dw * dw) - 1f;
            });
    }

    /// <summary>4D axis-aligned box slice.</summary>
    public static ISdfShape4D CreateBox()
    {
        // Half-sizes per axis are x 0.84, y 0.72, z 0.96 and w 0.62; BoxSdf4D forms the distance
        // from them.
        return new SdfShape4D(
            "SDF Box Slice",
            1.35f,
            p => BoxSdf4D(p, new Vector4(0.84f, 0.72f, 0.96f, 0.62f)));
    }

    /// <summary>Duocylinder: two balanced pipes in xy and zw planes.</summary>
    public static ISdfShape4D CreateDuocylinder()
    {
        return new SdfShape4D(
            "SDF Duocylinder Slice",
            1.35f,
            p =>
            {
                // Signed distances to radius-0.82 circles in the xy and zw planes; the larger of
                // the two intersects both solid cylinders, so a point is inside only when it lies
                // within 0.82 of the origin in both planes.
                float long1 = Mathf.Sqrt(p.x * p.x + p.y * p.y) - 0.82f;
                float long2 = Mathf.Sqrt(p.z * p.z + p.w * p.w) - 0.82f;
                return Mathf.Max(long1, long2);
            });
    }

    /// <summary>4D cone-like tapered radial field along w.</summary>
    public static ISdfShape4D CreateCone()
    {
        return new SdfShape4D(
            "SDF Cone Slice",
            1.35f,
            p =>
            {
                // Maps w from -0.95..0.95 onto 0..1, clamping outside that range; the radius then
                // shrinks linearly from 0.95 to 0.08, so at w = 0 the cross-section radius is
                // 0.515.
                float wNorm = Mathf.Clamp01((p.w + 0.95f) / 1.9f);
                float radius = Mathf.Lerp(0.95f, 0.08f, wNorm);
                float radial = Mathf.Sqrt(p.x * p.x + p.y * p.y + p.z * p.z) - radius;
                // The two caps bound w to -0.95..0.95, and taking the maximum with the radial term
                // intersects the tapered body with that slab.
                float cap1 = -p.w - 0.95f;
                float cap2 = p.w - 0.95f;
                return Mathf.Max(radial, Mathf.Max(cap1, cap2));
            });
    }

    /// <summary>Distance-to-torus product implicit in 4D.</summary>
    public static ISdfShape4D CreateTorusProduct()
    {
        return new SdfShape4D(
            "SDF Torus Product Slice",
            1.45f,
            p =>
            {
                // axis1 and axis2 are signed distances to radius-0.72 circles in the xy and zw
                // planes; their combined length measures the distance to the flat torus where both
                // are zero, and subtracting 0.16 thickens that torus into a tube.
                float axis1 = Mathf.Sqrt(p.x * p.x + p.y * p.y) - 0.72f;
                float axis2 = Mathf.Sqrt(p.z * p.z + p.w * p.w) - 0.72f;
                return Mathf.Sqrt(axis1 * axis1 + axis2 * axis2) - 0.16f;
            });
    }

    /// <summary>4D planar cut through the ambient coordinate-mixed plane.</summary>
    public static ISdfShape4D CreateHyperplane()
    {
        // Linear field whose zero set is a hyperplane through the origin; the squared coefficients
        // sum to 1.0075, so the normal has length about 1.004 and the value stays very close to
        // the true signed distance.
        return new SdfShape4D(
            "SDF Hyperplane Slice",
            1.25f,
            p => 0.55f * p.x - 0.35f * p.y + 0.4f * p.z + 0.65f * p.w);
    }

    /// <summary>Half-space intersected with a finite sphere, useful as a bounded cap scene.</summary>
    public static ISdfShape4D CreateHalfspace()
    {
        return new SdfShape4D(
            "SDF Halfspace Cap Slice",
            1.35f,
            p =>
            {
                // A plane offset by 0.08 along its unnormalized normal, intersected through the
                // maximum with a radius-1.02 sphere so that the half-space is cut down to a
                // bounded cap.
                float halfspace = 0.58f * p.x - 0.36f * p.y + 0.22f * p.z + 0.48f * p.w - 0.08f;
                float sphere = p.magnitude - 1.02f;
                return Mathf.Max(halfspace, sphere);
            });
    }

    /// <summary>Noisy radial field around the 4D unit sphere.</summary>
    public static ISdfShape4D CreateNoise()
    {
        return new SdfShape4D(
            "SDF Noise Slice",
            1.45f,
            p =>
            {
                float radial = Mathf.Sqrt(p.x * p.x + p.y * p.y + p.z * p.z + p.w * p.w) - 0.95f;
                // The three sine amplitudes sum to 1.0, so raw stays within -1..1 and the 0.18
                // scale moves the 0.95 sphere surface by at most 0.18; after that displacement the
                // field is no longer an exact distance.
                float raw = 0.46f * Mathf.Sin(2.1f * p.x + 1.3f * p.w)
                    + 0.32f * Mathf.Sin(2.6f * p.y - 1.7f * p.z)
                    + 0.22f * Mathf.Sin(3.2f * (p.x + p.y) + 1.4f * (p.z - p.w));
                return radial + 0.18f * raw;
            });
    }

    /// <summary>Quaternion Julia preview shape using the default addition constant.</summary>
    public static ISdfShape4D CreateQuaternionJulia()
    {
        return CreateQuaternionJulia(iterations: 10, bailout: 4f);
    }

    /// <summary>Quaternion Julia preview shape using authored escape-time controls.</summary>
    public static ISdfShape4D CreateQuaternionJulia(int iterations, float bailout)
    {
        return CreateQuaternionJulia(iterations, bailout, presetIndex: 0);
    }

    /// <summary>Quaternion Julia preset using authored cX/cY/cZ/cW controls.</summary>
    public static ISdfShape4D CreateQuaternionJulia(int iterations, float bailout, int presetIndex)
    {
        return new SdfShape4D(
            "Quaternion Julia Slice",
            1.45f,
            p =>
            {
                // The preset is resolved inside the lambda, so every evaluation re-reads the
                // captured presetIndex and re-sanitizes the captured iterations and bailout; an
                // index below 0 acts as 0 and one above 2 acts as 2.
                ResolveQuaternionJuliaPreset(presetIndex, out float inputScale, out Vector4 c, out float surfaceRadius);
                // In this Julia form the scaled sample point is the starting z and c stays fixed
                // for all points.
                Vector4 z = p * inputScale;
                int safeIterations = SdfAuthoringSettings4D.SanitizeFractalIterations(iterations);
                float safeBailout = SdfAuthoringSettings4D.SanitizeFractalBailout(bailout);
                float magnitudeSq = 0f;
                // The squared magnitude is tested before each update. The returned length is
                // therefore the last z tested: the escaping value when the loop breaks, otherwise
                // the value before the final update. With bailout 4, escape happens once the
                // length passes 2.
                for (int i = 0; i < safeIterations; i++)
                {
                    magnitudeSq = z.sqrMagnitude;
                    if (magnitudeSq > safeBailout)
                    {
                        break;
                    }

                    z = QuaternionSquare(z) + c;
                }

                // Max keeps the square root's argument non-negative; subtracting the preset
                // surface radius makes the result negative wherever the last tested length is
                // below that radius.
                return Mathf.Sqrt(Mathf.Max(0f, magnitudeSq)) - surfaceRadius;
            });
    }

    /// <summary>Quaternion Mandelbrot preview shape using the default starter settings.</summary>
    public static ISdfShape4D CreateQuaternionMandelbrot()
    {
        return CreateQuaternionMandelbrot(iterations: 10, bailout: 4f);
    }

    /// <summary>Quaternion Mandelbrot preview shape using authored escape-time controls.</summary>
    public static ISdfShape4D CreateQuaternionMandelbrot(int iterations, float bailout)
    {
        return CreateQuaternionMandelbrot(iterations, bailout, presetIndex: 0);
    }

    /// <summary>Quaternion Mandelbrot preset that maps generated cells into c.</summary>
    public static ISdfShape4D CreateQuaternionMandelbrot(int iterations, float bailout, int presetIndex)
    {
        return new SdfShape4D(
            "Quaternion Mandelbrot Slice",
            1.55f,
            p =>
            {
                // In this Mandelbrot form the sample point is mapped into c and z starts at zero,
                // so the first test always sees magnitude 0 and the first update sets z to c.
                ResolveQuaternionMandelbrotPreset(presetIndex, p, out Vector4 c, out float surfaceRadius);
                Vector4 z = Vector4.zero;
                int safeIterations = SdfAuthoringSettings4D.SanitizeFractalIterations(iterations);
                float safeBailout = SdfAuthoringSettings4D.SanitizeFractalBailout(bailout);
                float magnitudeSq = 0f;
                for (int i = 0; i < safeIterations; i++)
                {
                    magnitudeSq = z.sqrMagnitude;
                    if (magnitudeSq > safeBailout)
                    {
                        break;
                    }

                    // Same update and exit rule as the Julia loop above.
                    z = QuaternionSquare(z) + c;
                }

                return Mathf.Sqrt(Mathf.Max(0f, magnitudeSq)) - surfaceRadius;
            });
    }

    /// <summary>Residue-3 CSG preview shape using a smooth union of two offset 4D spheres.</summary>
    public static ISdfShape4D CreateCsgUnion()
    {
        return CreateCsgUnion(0.18f);
    }

    /// <summary>Residue-3 CSG preview shape using an authored smooth union.</summary>
    public static ISdfShape4D CreateCsgUnion(float blend)
    {
        return CreateCsgUnion(blend, presetIndex: 0);
    }

    /// <summary>Residue-3 CSG preview shape using an authored operation preset.</summary>
    public static ISdfShape4D CreateCsgUnion(float blend, int presetIndex)
    {
        // The blend is sanitized once, when the node is built, whereas the fractal settings are
        // sanitized on every evaluation; mode 0 asks the preset builder for union operands.
        float safeBlend = SdfAuthoringSettings4D.SanitizeCsgBlend(blend);
        BuildCsgPresetOperands(presetIndex, mode: 0, out ISdfShape4D left, out ISdfShape4D right, out float recommendedExtent);
        return new SdfCsgNode4D(
            "SDF CSG Union Slice",
            SdfCsgOperation4D.Union,
            left,
            right,
            safeBlend,
            recommendedExtent);
    }

    /// <summary>Residue-3 CSG preview shape using a smooth difference of two 4D shapes.</summary>
    public static ISdfShape4D CreateCsgDifference()
    {
        return CreateCsgDifference(0.18f);
    }

    /// <summary>Residue-3 CSG preview shape using an authored smooth difference.</summary>
    public static ISdfShape4D CreateCsgDifference(float blend)
    {
        return CreateCsgDifference(blend, presetIndex: 0);
    }

    /// <summary>Residue-3 CSG preview shape using an authored operation preset.</summary>
    public static ISdfShape4D CreateCsgDifference(float blend, int presetIndex)
    {
        float safeBlend = SdfAuthoringSettings4D.SanitizeCsgBlend(blend);
        // mode 1 makes the preset builder return its cutter shape as the right operand.
        BuildCsgPresetOperands(presetIndex, mode: 1, out ISdfShape4D left, out ISdfShape4D right, out float recommendedExtent);
        return new SdfCsgNode4D(
            "SDF CSG Difference Slice",
            SdfCsgOperation4D.Difference,
            left,
            right,
            safeBlend,
            recommendedExtent);
    }

    /// <summary>Residue-3 CSG preview shape using a smooth intersection of two 4D shapes.</summary>
    public static ISdfShape4D CreateCsgIntersection()
    {
        return CreateCsgIntersection(0.18f);
    }

    /// <summary>Residue-3 CSG preview shape using an authored smooth intersection.</summary>
    public static ISdfShape4D CreateCsgIntersection(float blend)
    {
        return CreateCsgIntersection(blend, presetIndex: 0);
    }

    /// <summary>Residue-3 CSG preview shape using an authored operation preset.</summary>
    public static ISdfShape4D CreateCsgIntersection(float blend, int presetIndex)
    {
        float safeBlend = SdfAuthoringSettings4D.SanitizeCsgBlend(blend);
        // mode 2 only changes the operands for preset 0; presets 1 and 2 give intersection the
        // same pair as union.
        BuildCsgPresetOperands(presetIndex, mode: 2, out ISdfShape4D left, out ISdfShape4D right, out float recommendedExtent);
        return new SdfCsgNode4D(
            "SDF CSG Intersection Slice",
            SdfCsgOperation4D.Intersection,
            left,
            right,
            safeBlend,
            recommendedExtent);
    }

    /// <summary>Residue-3 CSG preview shape showing a nested smooth union composition.</summary>
    public static ISdfShape4D CreateCsgBlend()
    {
        return CreateCsgBlend(0.18f);
    }

    /// <summary>Residue-3 CSG preview shape showing an authored nested smooth union composition.</summary>
    public static ISdfShape4D CreateCsgBlend(float blend)
    {
        return CreateCsgBlend(blend, presetIndex: 0);
    }

    /// <summary>Residue-3 CSG preview shape using an authored nested blend operation preset.</summary>
    public static ISdfShape4D CreateCsgBlend(float blend, int presetIndex)
    {
        float safeBlend = SdfAuthoringSettings4D.SanitizeCsgBlend(blend);
        BuildCsgBlendPresetOperands(presetIndex, out ISdfShape4D first, out ISdfShape4D second, out ISdfShape4D third, out float recommendedExtent);
        // The first two operands are blended into one node, and that node is then blended with the
        // third, so the same blend width and extent apply at both levels.
        ISdfShape4D pair = new SdfCsgNode4D(
            "CSG Blend Base Pair",
            SdfCsgOperation4D.Union,
            first,
            second,
            safeBlend,
            recommendedExtent);

        return new SdfCsgNode4D(
            "SDF CSG Blend Slice",
            SdfCsgOperation4D.Union,
            pair,
            third,
            safeBlend,
            recommendedExtent);
    }

    /// <summary>
    /// Fixed Julia parameters per preset. inputScale shrinks the sample point before iteration, c
    /// is added at every step, and surfaceRadius is subtracted from the final length; the clamp
    /// sends negative indices to the default branch and indices above 2 to preset 2.
    /// </summary>
    private static void ResolveQuaternionJuliaPreset(
        int presetIndex,
        out float inputScale,
        out Vector4 c,
        out float surfaceRadius)
    {
        switch (Mathf.Clamp(presetIndex, 0, 2))
        {
            case 1:
                inputScale = 0.78f;
                c = new Vector4(0.36f, -0.24f, 0.52f, 0.09f);
                surfaceRadius = 1.06f;
                break;
            case 2:
                inputScale = 0.86f;
                c = new Vector4(-0.48f, 0.14f, -0.22f, 0.31f);
                surfaceRadius = 1.10f;
                break;
            default:
                inputScale = 0.82f;
                c = new Vector4(-0.18f, 0.62f, 0.18f, -0.11f);
                surfaceRadius = 1.12f;
                break;
        }
    }

    /// <summary>
    /// Maps the sample point into the Mandelbrot constant: preset 0 scales it uniformly by 0.76,
    /// preset 1 scales and offsets each axis, and preset 2 mixes pairs of axes. For example, with
    /// preset 0 the point (1, 0, 0, 0) gives c = (0.76, 0, 0, 0).
    /// </summary>
    private static void ResolveQuaternionMandelbrotPreset(
        int presetIndex,
        Vector4 point,
        out Vector4 c,
        out float surfaceRadius)
    {
        switch (Mathf.Clamp(presetIndex, 0, 2))
        {
            case 1:
                c = new Vector4(
                    point.x * 0.62f + 0.18f,
                    point.y * 0.74f - 0.14f,
                    point.z * 0.58f + 0.08f,
                    point.w * 0.70f);
                surfaceRadius = 1f;
                break;
            case 2:
                // Example: the point (1, 0, 1, 0) gives c = (0, 0, 0.72, 0).
                c = new Vector4(
                    (point.x - point.z) * 0.54f,
                    (point.y + point.w) * 0.54f,
                    (point.z + point.x) * 0.36f,
                    (point.w - point.y) * 0.48f);
                surfaceRadius = 1.08f;
                break;
            default:
                c = point * 0.76f;
                surfaceRadius = 1.04f;
                break;
        }
    }

    /// <summary>
    /// Chooses the two operands and the shared half-extent for a CSG preset, with mode 0 for union,
    /// 1 for difference and 2 for intersection. Presets 1 and 2 only swap the right operand when
    /// mode is 1. Preset 0 has a separate pair for each mode and treats any mode other than 1 or 2
    /// as union, and every operand receives the same half-extent.
    /// </summary>
    private static void BuildCsgPresetOperands(
        int presetIndex,
        int mode,
        out ISdfShape4D left,
        out ISdfShape4D right,
        out float recommendedHalfExtent)
    {
        switch (Mathf.Clamp(presetIndex, 0, 2))
        {
            case 1:
                recommendedHalfExtent = 1.50f;
                // Subtracting the centre (-0.16, 0, 0.04, 0) moves the point into the box's local
                // frame before BoxSdf4D measures it.
                left = new SdfShape4D("CSG Preset Box", recommendedHalfExtent, p => BoxSdf4D(p - new Vector4(-0.16f, 0f, 0.04f, 0f), new Vector4(0.74f, 0.54f, 0.64f, 0.48f)));
                right = mode == 1
                    ? new SdfShape4D("CSG Preset Torus Cutter", recommendedHalfExtent, p =>
                    {
                        // The cutter torus has a thinner zw radius (0.36) and tube (0.12) than the
                        // non-cutter torus below (0.44 and 0.16), and it is shifted slightly
                        // further along x.
                        float axis1 = Mathf.Sqrt((p.x + 0.12f) * (p.x + 0.12f) + p.y * p.y) - 0.62f;
                        float axis2 = Mathf.Sqrt(p.z * p.z + p.w * p.w) - 0.36f;
                        return Mathf.Sqrt(axis1 * axis1 + axis2 * axis2) - 0.12f;
                    })
                    : new SdfShape4D("CSG Preset Torus", recommendedHalfExtent, p =>
                    {
                        float axis1 = Mathf.Sqrt((p.x + 0.10f) * (p.x + 0.10f) + p.y * p.y) - 0.62f;
                        float axis2 = Mathf.Sqrt(p.z * p.z + p.w * p.w) - 0.44f;
                        return Mathf.Sqrt(axis1 * axis1 + axis2 * axis2) - 0.16f;
                    });
                break;
            case 2:
                recommendedHalfExtent = 1.50f;
                left = new SdfShape4D("CSG Preset Cone", recommendedHalfExtent, p =>
                {
                    // Same tapered construction as CreateCone but over w in -0.88..0.88, with the
                    // radius going from 0.82 down to 0.10 and the axis moved to x = -0.08.
                    float z = Mathf.Clamp01((p.w + 0.88f) / 1.76f);
                    float radius = Mathf.Lerp(0.82f, 0.10f, z);
                    return Mathf.Max(
                        Mathf.Sqrt((p.x + 0.08f) * (p.x + 0.08f) + p.y * p.y + p.z * p.z) - radius,
                        Mathf.Max(-p.w - 0.88f, p.w - 0.88f));
                });
                // For difference the right operand is a half-space capped by a radius-1.05 sphere;
                // otherwise it is an ellipsoid centred at x = 0.12.
                right = mode == 1
                    ? new SdfShape4D("CSG Preset Halfspace Cutter", recommendedHalfExtent, p => Mathf.Max(0.62f * p.x + 0.26f * p.y - 0.18f * p.z + 0.41f * p.w - 0.06f, p.magnitude - 1.05f))
                    : new SdfShape4D("CSG Preset Ellipsoid", recommendedHalfExtent, p =>
                    {
                        float dx = (p.x - 0.12f) / 0.84f;
                        float dy = p.y / 0.54f;
                        float dz = p.z / 0.68f;
                        float dw = p.w / 0.44f;
                        return Mathf.Sqrt(dx * dx + dy * dy + dz * dz + dw * dw) - 1f;
                    });
                break;
            default:
                recommendedHalfExtent = 1.45f;
                if (mode == 1)
                {
                    left = new SdfShape4D("CSG Difference Sphere", recommendedHalfExtent, p => p.magnitude - 0.92f);
                    // The cutter box spans x from -0.12 to 0.56 and reaches past the 0.92 sphere
                    // radius in y (half-size 1.05).
                    right = new SdfShape4D("CSG Difference Box Cutter", recommendedHalfExtent, p => BoxSdf4D(p - new Vector4(0.22f, 0f, 0f, 0f), new Vector4(0.34f, 1.05f, 0.52f, 0.72f)));
                }
                else if (mode == 2)
                {
                    left = new SdfShape4D("CSG Intersection Sphere", recommendedHalfExtent, p => (p - new Vector4(0.02f, 0.02f, 0f, 0f)).magnitude - 0.92f);
                    right = new SdfShape4D("CSG Intersection Duocylinder", recommendedHalfExtent, p => Mathf.Max(Mathf.Sqrt(p.x * p.x + p.y * p.y) - 0.64f, Mathf.Sqrt(p.z * p.z + p.w * p.w) - 0.64f));
                }
                else
                {
                    // Both union operands are shifted toward negative x: the sphere centre sits at
                    // x = -0.32 and the duocylinder's xy circle is centred at x = -0.28.
                    left = new SdfShape4D("CSG Union Sphere", recommendedHalfExtent, p => (p - new Vector4(-0.32f, 0.05f, 0f, 0.04f)).magnitude - 0.72f);
                    right = new SdfShape4D("CSG Union Duocylinder", recommendedHalfExtent, p => Mathf.Max(Mathf.Sqrt((p.x + 0.28f) * (p.x + 0.28f) + p.y * p.y) - 0.58f, Mathf.Sqrt(p.z * p.z + p.w * p.w) - 0.58f));
                }
                break;
        }
    }

    /// <summary>
    /// Supplies three operands and a shared half-extent for the nested blend scene, clamping the
    /// index to 0..2 like the other preset builders.
    /// </summary>
    private static void BuildCsgBlendPresetOperands(
        int presetIndex,
        out ISdfShape4D first,
        out ISdfShape4D second,
        out ISdfShape4D third,
        out float recommendedHalfExtent)
    {
        switch (Mathf.Clamp(presetIndex, 0, 2))
        {
            case 1:
                recommendedHalfExtent = 1.58f;
                // Two small boxes centred on opposite sides of x (at -0.34 and 0.30), so the first
                // union joins them before the torus is added.
                first = new SdfShape4D("CSG Blend Box A", recommendedHalfExtent, p => BoxSdf4D(p - new Vector4(-0.34f, 0f, 0.04f, 0.08f), new Vector4(0.34f, 0.44f, 0.46f, 0.34f)));
                second = new SdfShape4D("CSG Blend Box B", recommendedHalfExtent, p => BoxSdf4D(p - new Vector4(0.30f, 0.06f, -0.02f, -0.10f), new Vector4(0.36f, 0.42f, 0.40f, 0.36f)));
                third = new SdfShape4D("CSG Blend Torus", recommendedHalfExtent, p =>
                {
                    float axis1 = Mathf.Sqrt(p.x * p.x + p.y * p.y) - 0.62f;
                    float axis2 = Mathf.Sqrt(p.z * p.z + p.w * p.w) - 0.44f;
                    return Mathf.Sqrt(axis1 * axis1 + axis2 * axis2) - 0.14f;
                });
                break;
            case 2:
                recommendedHalfExtent = 1.60f;
                first = new SdfShape4D("CSG Blend Ellipsoid A", recommendedHalfExtent, p =>
                {
                    float dx = (p.x + 0.36f) / 0.52f;
                    float dy = p.y / 0.42f;
                    float dz = p.z / 0.48f;
                    float dw = (p.w - 0.08f) / 0.34f;
                    return Mathf.Sqrt(dx * dx + dy * dy + dz * dz + dw * dw) - 1f;
                });
                second = new SdfShape4D("CSG Blend Ellipsoid B", recommendedHalfExtent, p =>
                {
                    float dx = (p.x - 0.38f) / 0.48f;
                    float dy = (p.y - 0.04f) / 0.44f;
                    float dz = p.z / 0.52f;
                    float dw = (p.w + 0.10f) / 0.30f;
                    return Mathf.Sqrt(dx * dx + dy * dy + dz * dz + dw * dw) - 1f;
                });
                // The absolute value of a plane expression minus 0.18 gives a slab around that
                // plane, bounded by a radius-1.04 sphere; the coefficient vector has length about
                // 0.77, so the slab's true half-thickness is about 0.23.
                third = new SdfShape4D("CSG Blend Plane Cap", recommendedHalfExtent, p => Mathf.Max(Mathf.Abs(0.44f * p.x - 0.30f * p.y + 0.36f * p.z + 0.42f * p.w) - 0.18f, p.magnitude - 1.04f));
                break;
            default:
                recommendedHalfExtent = 1.55f;
                // Two radius-0.62 spheres whose centres are about 0.88 apart, which is less than
                // the 1.24 sum of their radii, so they overlap before any blending.
                first = new SdfShape4D("CSG Blend Sphere A", recommendedHalfExtent, p => (p - new Vector4(-0.44f, 0f, 0f, 0.12f)).magnitude - 0.62f);
                second = new SdfShape4D("CSG Blend Sphere B", recommendedHalfExtent, p => (p - new Vector4(0.42f, 0.02f, 0f, -0.08f)).magnitude - 0.62f);
                third = new SdfShape4D("CSG Blend Product Torus", recommendedHalfExtent, p =>
                {
                    float axis1 = Mathf.Sqrt(p.x * p.x + p.y * p.y) - 0.72f;
                    float axis2 = Mathf.Sqrt(p.z * p.z + p.w * p.w) - 0.52f;
                    return Mathf.Sqrt(axis1 * axis1 + axis2 * axis2) - 0.12f;
                });
                break;
        }
    }

    /// <summary>
    /// q holds each axis's distance past the face. Outside, the length of q's positive parts is the
    /// distance; inside, the least negative component is used. With half-sizes (0.84, 0.72, 0.96,
    /// 0.62), the point (1, 0, 0, 0) gives q = (0.16, -0.72, -0.96, -0.62) and distance 0.16, and
    /// the origin gives -0.62.
    /// </summary>
    private static float BoxSdf4D(Vector4 point, Vector4 halfSize)
    {
        Vector4 q = Abs(point) - halfSize;
        return Max(q, Vector4.zero).magnitude + Mathf.Min(Mathf.Max(Mathf.Max(q.x, q.y), Mathf.Max(q.z, q.w)), 0f);
    }

    /// <summary>
    /// Squares a quaternion stored with x as the real part, so (a, b, c, d) becomes (a*a - b*b -
    /// c*c - d*d, 2ab, 2ac, 2ad); for example (0, 1, 0, 0) squares to (-1, 0, 0, 0).
    /// </summary>
    private static Vector4 QuaternionSquare(Vector4 q)
    {
        return new Vector4(
            q.x * q.x - q.y * q.y - q.z * q.z - q.w * q.w,
            2f * q.x * q.y,
            2f * q.x * q.z,
            2f * q.x * q.w);
    }

    /// <summary>
    /// Polynomial smooth minimum. h sets the mix between a and b, and the k*h*(1-h) term pulls the
    /// result below both inputs where they are close. The 0.0001 floor keeps the division finite
    /// for zero or negative k. Example: a = b = 0 with k = 0.2 gives h = 0.5 and result -0.05, and
    /// once b - a reaches k, h is 1 and plain a comes back.
    /// </summary>
    private static float SmoothMin(float a, float b, float k)
    {
        float h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / Mathf.Max(0.0001f, k));
        return Mathf.Lerp(b, a, h) - k * h * (1f - h);
    }

    private static float BlendMin(float a, float b, float k)
    {
        // Widths at or below 0.001 fall back to the hard minimum, which also avoids dividing by a
        // near-zero k in SmoothMin.
        return k <= 0.001f ? Mathf.Min(a, b) : SmoothMin(a, b, k);
    }

    private static float BlendMax(float a, float b, float k)
    {
        // Smooth maximum, formed by negating both inputs and the smooth minimum, with the same
        // 0.001 threshold for the hard case.
        return k <= 0.001f ? Mathf.Max(a, b) : -SmoothMin(-a, -b, k);
    }

    private static Vector4 Abs(Vector4 value)
    {
        return new Vector4(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z), Mathf.Abs(value.w));
    }

    /// <summary>
    /// Component-wise maximum; BoxSdf4D uses it against zero to keep only the positive overshoot on
    /// each axis.
    /// </summary>
    private static Vector4 Max(Vector4 a, Vector4 b)
    {
        return new Vector4(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z), Mathf.Max(a.w, b.w));
    }
}
