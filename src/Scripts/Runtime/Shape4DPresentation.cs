/*
 * Turns the shape's effect mode, hue offset, saturation, brightness and opacity into colors for
 * its rendered faces, either per face-vertex (EvaluateFaceVertexColor) or per whole face
 * (EvaluatePsychedelicColor). Both walk a fixed priority chain where the first matching mode wins:
 * solid strobe, face palette, the hue-driven modes, the position-driven effects, and finally a
 * continuous-surface or index-cycled hue. Position-driven effects read the shared vertices array
 * and facePolygons list through TryResolvePrismaticPoint, which uses a vertex when one is given
 * and otherwise the face's centroid. Most paths end in BuildFaceColor, so the ColorRamp and
 * PastelGradient modes act only there, reshaping the final fallback hue into a color.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

public partial class Rotatable4DObject : MonoBehaviour, IRotatable4D
{
    /// <summary>
    /// Colors one corner of one face, so hue-driven modes receive the vertex index and can vary
    /// across a face. Check order matters: the strobe overrides everything, and the smooth seamless
    /// path is reached only in Off mode after every effect test has declined.
    /// </summary>
    Color EvaluateFaceVertexColor(int faceIndex, int vertexIndex, float phase)
    {
        if (TryEvaluateSolidFaceStrobe(phase, out Color solidColor))
        {
            return solidColor;
        }

        // A negative face index (vertex-only callers pass -1) selects the palette entry by vertex
        // instead, e.g. faceIndex -1, vertexIndex 7 with three palette colors picks entry 1.
        int paletteFaceIndex = faceIndex >= 0 ? faceIndex : vertexIndex;
        if (TryEvaluateFacePaletteColor(paletteFaceIndex, out Color paletteColor))
        {
            return paletteColor;
        }

        if (faceColorEffectMode == FaceColorEffectMode.HueOrbit)
        {
            return BuildFaceColor(EvaluateHueOrbitHue(faceIndex, vertexIndex, phase));
        }

        if (faceColorEffectMode == FaceColorEffectMode.PrismaticWash)
        {
            return BuildFaceColor(EvaluatePrismaticWashHue(faceIndex, vertexIndex, phase));
        }

        if (faceColorEffectMode == FaceColorEffectMode.SpectralFilament)
        {
            return EvaluateSpectralFilamentFaceColor(faceIndex, vertexIndex, phase);
        }

        if (TryEvaluateIridescentFaceColor(faceIndex, phase, out Color iridescentColor))
        {
            return iridescentColor;
        }

        if (TryEvaluateContourBandFaceColor(faceIndex, phase, out Color contourColor))
        {
            return contourColor;
        }

        if (TryEvaluateAtmosphericFaceColor(faceIndex, phase, out Color atmosphericColor))
        {
            return atmosphericColor;
        }

        // With smooth surfaces enabled on a continuous shape and no effect selected, color comes
        // purely from the vertex position, so faces blend into each other instead of showing
        // stepped face hues.
        if (useSmoothContinuousSurface && IsContinuousSurfaceColorShape(proceduralShape) && faceColorEffectMode == FaceColorEffectMode.Off)
        {
            return EvaluateSeamlessContinuousBlendColor(vertexIndex, phase);
        }

        bool isDuocylinderFamily = IsDuocylinderFamily(proceduralShape);
        bool usesContinuousRainbowSurface = IsContinuousSurfaceColorShape(proceduralShape);
        int faceCount = facePolygons != null ? facePolygons.Count : 0;
        // With no faces, Max(0, -1) is 0, so the index clamps to 0; negative face indices also
        // become 0 and larger ones become the last face.
        int clampedFaceIndex = Mathf.Clamp(faceIndex, 0, Mathf.Max(0, faceCount - 1));

        bool duocylinderBayGridValid = true;
        // The stepped duocylinder hue needs at least one face because it inspects facePolygons[0];
        // other shapes cycle hue by face index.
        float faceHue = isDuocylinderFamily && faceCount > 0
            ? ResolveDuocylinderSteppedHue(clampedFaceIndex, faceCount, phase, out duocylinderBayGridValid)
            : EvaluateOriginalFaceCycleHue(clampedFaceIndex, phase);

        // A face count that forms no square grid falls back to the plain index-cycled hue.
        if (isDuocylinderFamily && !duocylinderBayGridValid)
        {
            faceHue = EvaluateOriginalFaceCycleHue(clampedFaceIndex, phase);
        }

        // Only continuous-surface shapes blend toward vertex position; the continuity setting is
        // clamped to 0..1, so other shapes keep pure face hues.
        float continuityBlend = usesContinuousRainbowSurface ? Mathf.Clamp01(duocylinderColorContinuity) : 0f;
        float resolvedFaceHue = faceHue;
        // Below 0.001 the blend is treated as off and the vertex lookup is skipped; an
        // out-of-range vertex also leaves the face hue unchanged.
        if (continuityBlend > 0.001f && TryEvaluateContinuousVertexHue(vertexIndex, isDuocylinderFamily, phase, out float vertexHue))
        {
            // LerpAngle blends around the hue circle the short way: face hue 0.95 (342°) and
            // vertex hue 0.05 (18°) at blend 0.5 meet at 360°, giving hue 0 rather than 0.5.
            resolvedFaceHue = Mathf.Repeat(Mathf.LerpAngle(faceHue * 360f, vertexHue * 360f, continuityBlend) / 360f, 1f);
        }

        // The offset is applied after blending, so it rotates the whole result without changing
        // how face and vertex hues mix.
        resolvedFaceHue = Mathf.Repeat(resolvedFaceHue + faceHueOffset, 1f);
        return BuildFaceColor(resolvedFaceHue);
    }

    /// <summary>
    /// Only in FacePalette mode with a non-empty palette and a non-negative index. Indices wrap,
    /// e.g. face 12 with five colors uses entry 2. Brightness multiplies each channel by a factor
    /// clamped to 0.05..1.25, so it can brighten by up to 25% before the channel clamps, and the
    /// palette's own alpha is replaced by the clamped opacity.
    /// </summary>
    bool TryEvaluateFacePaletteColor(int faceIndex, out Color color)
    {
        color = default;
        if (faceColorEffectMode != FaceColorEffectMode.FacePalette)
        {
            return false;
        }

        if (facePaletteColors == null || facePaletteColors.Length == 0)
        {
            return false;
        }

        if (faceIndex < 0)
        {
            return false;
        }

        color = facePaletteColors[faceIndex % facePaletteColors.Length];
        color.r = Mathf.Clamp01(color.r * Mathf.Clamp(faceBrightness, 0.05f, 1.25f));
        color.g = Mathf.Clamp01(color.g * Mathf.Clamp(faceBrightness, 0.05f, 1.25f));
        color.b = Mathf.Clamp01(color.b * Mathf.Clamp(faceBrightness, 0.05f, 1.25f));
        color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
        return true;
    }

    static bool IsDuocylinderFamily(Shape4D.Shape4DType shape)
    {
        return shape == Shape4D.Shape4DType.Duocylinder ||
               shape == Shape4D.Shape4DType.SuperDuocylinder ||
               shape == Shape4D.Shape4DType.BraidedDuocylinder;
    }

    /// <summary>
    /// Shapes whose colors may follow surface position instead of face index; includes the whole
    /// duocylinder family.
    /// </summary>
    static bool IsContinuousSurfaceColorShape(Shape4D.Shape4DType shape)
    {
        return IsDuocylinderFamily(shape) ||
               shape == Shape4D.Shape4DType.Sphere4D ||
               shape == Shape4D.Shape4DType.Torisphere ||
               shape == Shape4D.Shape4DType.HopfTorusFamily ||
               shape == Shape4D.Shape4DType.Spherinder ||
               shape == Shape4D.Shape4DType.TwistedTorus4D ||
               shape == Shape4D.Shape4DType.Tiger ||
               shape == Shape4D.Shape4DType.ThreeTorus ||
               shape == Shape4D.Shape4DType.MoebiusTube ||
               shape == Shape4D.Shape4DType.WelsatecSurface ||
               shape == Shape4D.Shape4DType.SpunTrefoil ||
               shape == Shape4D.Shape4DType.Cubinder;
    }

    /// <summary>
    /// Returns false for any index outside the vertex array, including -1, so callers keep their
    /// face hue.
    /// </summary>
    bool TryEvaluateContinuousVertexHue(int vertexIndex, bool preferDuocylinderRings, float phase, out float hue)
    {
        hue = 0f;
        if (vertices == null || vertexIndex < 0 || vertexIndex >= vertices.Length)
        {
            return false;
        }

        return TryEvaluateContinuousPointHue(vertices[vertexIndex], preferDuocylinderRings, phase, out hue);
    }

    /// <summary>
    /// Per-face counterpart of EvaluateFaceVertexColor with no vertex: wrappers pass -1, so
    /// position-driven effects sample the face centroid. Its last steps differ: continuous-surface
    /// coloring is tried before the plain index-cycled hue.
    /// </summary>
    Color EvaluatePsychedelicColor(int faceIndex, float phase)
    {
        if (TryEvaluateSolidFaceStrobe(phase, out Color solidColor))
        {
            return solidColor;
        }

        if (TryEvaluateFacePaletteColor(faceIndex, out Color paletteColor))
        {
            return paletteColor;
        }

        if (faceColorEffectMode == FaceColorEffectMode.HueOrbit)
        {
            return BuildFaceColor(EvaluateHueOrbitHue(faceIndex, -1, phase));
        }

        if (TryEvaluatePrismaticWashColor(faceIndex, phase, out Color prismaticColor))
        {
            return prismaticColor;
        }

        if (TryEvaluateSpectralFilamentFaceColor(faceIndex, phase, out Color spectralColor))
        {
            return spectralColor;
        }

        if (TryEvaluateIridescentFaceColor(faceIndex, phase, out Color iridescentColor))
        {
            return iridescentColor;
        }

        if (TryEvaluateContourBandFaceColor(faceIndex, phase, out Color contourColor))
        {
            return contourColor;
        }

        if (TryEvaluateAtmosphericFaceColor(faceIndex, phase, out Color atmosphericColor))
        {
            return atmosphericColor;
        }

        if (TryEvaluateContinuousSurfaceColor(faceIndex, phase, out Color continuousSurfaceColor))
        {
            return continuousSurfaceColor;
        }

        float hue = EvaluateOriginalFaceCycleHue(faceIndex, phase);
        return BuildFaceColor(hue);
    }

    /// <summary>
    /// Every face gets the same hue, moved only by phase, e.g. offset 0.8 and phase 0.3 give hue
    /// 0.1.
    /// </summary>
    bool TryEvaluateSolidFaceStrobe(float phase, out Color color)
    {
        color = default;
        if (faceColorEffectMode != FaceColorEffectMode.SolidStrobe)
        {
            return false;
        }

        float hue = Mathf.Repeat(faceHueOffset + phase, 1f);
        color = BuildFaceColor(hue);
        return true;
    }

    /// <summary>
    /// Passing vertex -1 makes the wash hue come from the face centroid or, failing that, the face
    /// index.
    /// </summary>
    bool TryEvaluatePrismaticWashColor(int faceIndex, float phase, out Color color)
    {
        color = default;
        if (faceColorEffectMode != FaceColorEffectMode.PrismaticWash)
        {
            return false;
        }

        color = BuildFaceColor(EvaluatePrismaticWashHue(faceIndex, -1, phase));
        return true;
    }

    bool TryEvaluateSpectralFilamentFaceColor(int faceIndex, float phase, out Color color)
    {
        color = default;
        if (faceColorEffectMode != FaceColorEffectMode.SpectralFilament)
        {
            return false;
        }

        color = EvaluateSpectralFilamentFaceColor(faceIndex, -1, phase);
        return true;
    }

    /// <summary>
    /// Hue is a weighted sum of the inputs plus slow phase drift. Each ribbon is an absolute sine,
    /// the largest of the three is raised to the 10th power, so only values near a crest glow: 0.9
    /// becomes about 0.35. Glowing points are lifted further toward white.
    /// </summary>
    Color EvaluateSpectralFilamentShellColor(float u01, float v01, float radial, float diagonal, float phase)
    {
        float hue = Mathf.Repeat(faceHueOffset + u01 * 0.38f + v01 * 0.31f + radial * 0.21f + phase * 0.1f, 1f);
        Color baseColor = BuildFaceColor(hue);
        float ribbonA = Mathf.Abs(Mathf.Sin((u01 * 42f + v01 * 13f + phase * 0.8f) * Mathf.PI));
        float ribbonB = Mathf.Abs(Mathf.Sin((v01 * 37f - u01 * 17f - phase * 0.6f) * Mathf.PI));
        float ribbonC = Mathf.Abs(Mathf.Sin((diagonal * 29f + phase * 0.35f) * Mathf.PI));
        float filament = Mathf.Pow(Mathf.Clamp01(Mathf.Max(Mathf.Max(ribbonA, ribbonB), ribbonC)), 10f);
        Color lifted = Color.Lerp(baseColor, Color.white, 0.55f + filament * 0.35f);
        Color color = Color.Lerp(baseColor, lifted, filament * 0.72f);
        // Alpha is scaled by 0.72 and capped at 0.86, so this shell color always stays partly
        // transparent.
        color.a = Mathf.Clamp(faceOpacity * 0.72f, 0.05f, 0.86f);
        return color;
    }

    /// <summary>
    /// The index-based hue and filament phase are only fallbacks: when a vertex or centroid
    /// resolves, both are recomputed from two angles of that 4D point, so coloring follows position
    /// rather than mesh order.
    /// </summary>
    Color EvaluateSpectralFilamentFaceColor(int faceIndex, int vertexIndex, float phase)
    {
        // The phase is slowed to 22% before the wash hue is taken.
        float hue = EvaluatePrismaticWashHue(faceIndex, vertexIndex, phase * 0.22f);
        float filamentPhase = Mathf.Repeat(faceIndex * 0.061f + (vertexIndex >= 0 ? vertexIndex * 0.019f : 0f), 1f);

        if (TryResolvePrismaticPoint(faceIndex, vertexIndex, out Vector4 point))
        {
            float a = Angle01(point.x + point.z * 0.18f, point.y - point.w * 0.12f);
            float b = Angle01(point.z + point.x * 0.16f, point.w + point.y * 0.2f);
            filamentPhase = Mathf.Repeat(a * 0.58f + b * 0.42f, 1f);
            hue = Mathf.Repeat(faceHueOffset + a * 0.34f + b * 0.29f + point.magnitude * 0.05f + phase * 0.08f, 1f);
        }

        Color baseColor = BuildFaceColor(hue);
        // The sine, remapped to 0..1 and raised to the 4th power, makes about 24 narrow bright
        // bands per unit of filament phase; at most 26% white is mixed in.
        float filamentGlow = Mathf.Pow(Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin((filamentPhase * 24f + phase * 0.55f) * Mathf.PI)), 4f);
        Color color = Color.Lerp(baseColor, Color.white, filamentGlow * 0.26f);
        color.a = Mathf.Clamp(faceOpacity * 0.74f, 0.05f, 0.88f);
        return color;
    }

    /// <summary>
    /// Blends the slowed wash hue 42% toward a sheen that swings between cyan and gold over time,
    /// with each face offset by 0.37 radians so neighbors shimmer out of step.
    /// </summary>
    bool TryEvaluateIridescentFaceColor(int faceIndex, float phase, out Color color)
    {
        color = default;
        if (faceColorEffectMode != FaceColorEffectMode.Iridescent)
        {
            return false;
        }

        float hue = EvaluatePrismaticWashHue(faceIndex, -1, phase * 0.45f);
        Color baseColor = BuildFaceColor(hue);
        float sheen = 0.5f + Mathf.Sin(phase * 3.2f + faceIndex * 0.37f) * 0.5f;
        Color sheenColor = Color.Lerp(new Color(0.1f, 0.86f, 1f, baseColor.a), new Color(1f, 0.94f, 0.4f, baseColor.a), sheen);
        color = Color.Lerp(baseColor, sheenColor, 0.42f);
        color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
        return true;
    }

    bool TryEvaluateContourBandFaceColor(int faceIndex, float phase, out Color color)
    {
        color = default;
        if (faceColorEffectMode != FaceColorEffectMode.ContourBands)
        {
            return false;
        }

        float contour = 0f;
        // Contour height is the centroid's w mapped from -1.5..1.5 to 0..1, e.g. w = 0 gives 0.5;
        // without a point it stays 0.
        if (TryResolvePrismaticPoint(faceIndex, -1, out Vector4 point))
        {
            contour = Mathf.Clamp01((point.w + 1.5f) / 3f);
        }

        // Multiplying by 6 gives six bands across the height range; the small per-face term and
        // the phase make the bands drift.
        float bandPosition = Mathf.Repeat(contour * 6f + faceIndex * 0.017f + phase * 0.08f, 1f);
        // A smoothed triangle wave: blend rises from 0 to 1 over the first half of each band and
        // falls back over the second, e.g. position 0.25 gives SmoothStep of 0.5, which is 0.5.
        float bandBlend = bandPosition < 0.5f
            ? Mathf.SmoothStep(0f, 1f, bandPosition * 2f)
            : Mathf.SmoothStep(1f, 0f, (bandPosition - 0.5f) * 2f);

        Color warm = BuildFaceColor(Mathf.Repeat(faceHueOffset + 0.56f + contour * 0.18f, 1f));
        Color cool = BuildFaceColor(Mathf.Repeat(faceHueOffset + 0.12f + contour * 0.12f, 1f));
        color = Color.Lerp(warm, cool, bandBlend);
        color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
        return true;
    }

    bool TryEvaluateAtmosphericFaceColor(int faceIndex, float phase, out Color color)
    {
        color = default;
        if (!IsAtmosphericFaceEffect(faceColorEffectMode))
        {
            return false;
        }

        Vector4 point = default;
        bool hasPoint = TryResolvePrismaticPoint(faceIndex, -1, out point);
        float pointX = hasPoint ? point.x : faceIndex * 0.173f;
        float pointY = hasPoint ? point.y : faceIndex * 0.211f;
        float pointZ = hasPoint ? point.z : faceIndex * 0.137f;
        float pointW = hasPoint ? point.w : faceIndex * 0.097f;
        // Depth is distance from the origin normalized by 2.4 and clamped to 0..1.
        float depth = hasPoint ? Mathf.Clamp01(point.magnitude / 2.4f) : Mathf.Repeat(faceIndex * 0.037f, 1f);
        // Two angle measures, each mixing all four coordinates, give every effect
        // position-dependent patterns that shift as the shape rotates in 4D.
        float angleA = Angle01(pointX + pointZ * 0.2f, pointY - pointW * 0.14f);
        float angleB = Angle01(pointZ + pointX * 0.1f, pointW + pointY * 0.17f);

        switch (faceColorEffectMode)
        {
            case FaceColorEffectMode.HologramScanlines:
            {
                // The lit part of each scan period is its first 22%; elsewhere the mask drops to
                // 0.24.
                float scan = Mathf.Repeat((pointY + pointW) * 4.5f + phase * 0.62f + faceIndex * 0.019f, 1f);
                float scanlineMask = scan < 0.22f ? 1f : 0.24f;
                Color scanColorBase = new Color(0.08f, 0.7f, 1f, faceOpacity);
                // Scaling the base by 0.55 dims its alpha too, but alpha is reset just below from
                // the mask.
                color = Color.Lerp(scanColorBase * 0.55f, new Color(0.72f, 1f, 1f, faceOpacity), scanlineMask);
                color.a = Mathf.Clamp(faceOpacity * Mathf.Lerp(0.42f, 0.86f, scanlineMask), 0.05f, 1f);
                return true;
            }

            case FaceColorEffectMode.Heatmap:
            {
                // Heat maps w from -1.35..1.35 to 0..1, mixes 72/28 with depth, and adds a sine
                // wobble whose amplitude is ShellVoxelPadding.
                float heat = Mathf.Clamp01((pointW + 1.35f) / 2.7f);
                heat = Mathf.Clamp01(heat * 0.72f + depth * 0.28f + Mathf.Sin(phase * 1.2f + angleA * 6.28318f) * ShellVoxelPadding);
                Color cold = new Color(0.02f, 0.16f, 0.95f, faceOpacity);
                Color mid = new Color(1f, 0.82f, 0.08f, faceOpacity);
                Color hot = new Color(1f, 0.05f, 0.02f, faceOpacity);
                // Two gradient segments split at 0.58, e.g. heat 0.29 is halfway through the first
                // segment and gives the midpoint of cold and mid.
                color = heat < 0.58f
                    ? Color.Lerp(cold, mid, Mathf.SmoothStep(0f, 1f, heat / 0.58f))
                    : Color.Lerp(mid, hot, Mathf.SmoothStep(0f, 1f, (heat - 0.58f) / 0.42f));
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }

            case FaceColorEffectMode.LiquidMetal:
            {
                // Perlin noise of the two angles, drifting with phase, sets both how close the
                // highlight is and which hue tints the metal.
                float sheen = Mathf.PerlinNoise(angleA * 3.3f + phase * 0.26f, angleB * 4.1f - phase * 0.18f);
                Color metalBase = new Color(0.48f, 0.55f, 0.62f, faceOpacity);
                Color highlight = new Color(0.92f, 0.98f, 1f, faceOpacity);
                Color hueSheen = Color.HSVToRGB(Mathf.Repeat(faceHueOffset + sheen * 0.36f + phase * ShellVoxelPadding, 1f), 0.42f, 1f);
                hueSheen.a = faceOpacity;
                color = Color.Lerp(Color.Lerp(metalBase, highlight, Mathf.Pow(sheen, 1.7f)), hueSheen, 0.24f);
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }

            case FaceColorEffectMode.GlassGel:
            {
                // The summed angles go through a full sine cycle, so gel swings smoothly between
                // cyan and violet.
                float gel = Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin((angleA + angleB) * 6.28318f + phase * 0.72f));
                Color cool = new Color(0.18f, 0.92f, 1f, faceOpacity);
                Color violet = new Color(0.62f, 0.48f, 1f, faceOpacity);
                color = Color.Lerp(cool, violet, gel);
                color = Color.Lerp(color, Color.white, 0.18f);
                color.a = Mathf.Clamp(faceOpacity * 0.68f, 0.05f, 0.86f);
                return true;
            }

            case FaceColorEffectMode.MoireRipple:
            {
                float stripeA = Mathf.Sin(angleA * 18f + phase * 1.1f);
                float stripeB = Mathf.Sin(angleB * 20f - phase * 0.92f);
                // Each sine lies in -1..1, so 0.5 + 0.25 × their sum lands in 0..1 and peaks where
                // both stripes crest together.
                float moire = Mathf.Clamp01(0.5f + 0.25f * (stripeA + stripeB));
                Color sharp = BuildFaceColor(Mathf.Repeat(faceHueOffset + 0.55f, 1f));
                Color spark = BuildFaceColor(Mathf.Repeat(faceHueOffset + 0.05f, 1f));
                color = Color.Lerp(sharp, spark, Mathf.SmoothStep(0f, 1f, moire));
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }

            case FaceColorEffectMode.StarfieldShimmer:
            {
                // Only noise values above 0.86 add a star, fading smoothly to full white at 1.
                float star = Mathf.PerlinNoise(faceIndex * 0.311f + phase * 0.12f, depth * 7.3f + angleA * 2.1f);
                Color space = new Color(0.02f, 0.03f, 0.15f, faceOpacity);
                Color nebula = new Color(0.18f, 0.2f, 0.55f, faceOpacity);
                color = Color.Lerp(space, nebula, depth);
                if (star > 0.86f)
                {
                    color = Color.Lerp(color, Color.white, Mathf.SmoothStep(0.86f, 1f, star));
                }

                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }

            case FaceColorEffectMode.CellularVoronoi:
            {
                // Coordinates are shifted by 3 and scaled before sampling two noise fields; where
                // the fields nearly agree the difference is small and the seam color shows.
                float noiseA = Mathf.PerlinNoise((pointX + 3f) * 2.2f + phase * 0.08f, (pointZ + 3f) * 2.2f);
                float noiseB = Mathf.PerlinNoise((pointY + 3f) * 2.2f, (pointW + 3f) * 2.2f - phase * 0.08f);
                float cell = Mathf.Abs(noiseA - noiseB);
                Color cellColor = BuildFaceColor(Mathf.Repeat(faceHueOffset + noiseA * 0.45f, 1f));
                Color seam = new Color(0.86f, 1f, 0.72f, faceOpacity);
                color = Color.Lerp(seam, cellColor, Mathf.SmoothStep(0.02f, 0.32f, cell));
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }

            case FaceColorEffectMode.CheckerGrid:
            {
                // Eight cells per unit of each angle; adding the face index to the parity flips
                // the checker between consecutive faces.
                int gridU = Mathf.FloorToInt((angleA + phase * ShellVoxelPadding) * 8f);
                int gridV = Mathf.FloorToInt((angleB - phase * 0.04f) * 8f);
                bool light = ((gridU + gridV + faceIndex) & 1) == 0;
                Color lightColor = BuildFaceColor(Mathf.Repeat(faceHueOffset + 0.58f, 1f));
                Color darkColor = BuildFaceColor(Mathf.Repeat(faceHueOffset + 0.08f, 1f));
                color = light ? lightColor : darkColor;
                color = Color.Lerp(color, Color.white, light ? 0.08f : 0.22f);
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }
        }

        return false;
    }

    static bool IsAtmosphericFaceEffect(FaceColorEffectMode mode)
    {
        return mode == FaceColorEffectMode.HologramScanlines ||
               mode == FaceColorEffectMode.Heatmap ||
               mode == FaceColorEffectMode.LiquidMetal ||
               mode == FaceColorEffectMode.GlassGel ||
               mode == FaceColorEffectMode.MoireRipple ||
               mode == FaceColorEffectMode.StarfieldShimmer ||
               mode == FaceColorEffectMode.CellularVoronoi ||
               mode == FaceColorEffectMode.CheckerGrid;
    }

    /// <summary>
    /// Hue moves at full phase speed, offset per face by 0.19 (face 3 adds 0.57), per vertex by
    /// 0.047, and by a small term from the point's angles, so each face and corner holds a separate
    /// place on the orbit.
    /// </summary>
    float EvaluateHueOrbitHue(int faceIndex, int vertexIndex, float phase)
    {
        float faceSeed = Mathf.Repeat(faceIndex * 0.19f, 1f);
        float vertexSeed = vertexIndex >= 0 ? Mathf.Repeat(vertexIndex * 0.047f, 1f) : 0f;
        float spatialSeed = 0f;
        if (TryResolvePrismaticPoint(faceIndex, vertexIndex, out Vector4 point))
        {
            float polarA = Angle01(point.x + point.z * 0.12f, point.y - point.w * 0.08f);
            float polarB = Angle01(point.z + point.x * 0.1f, point.w + point.y * 0.15f);
            spatialSeed = Mathf.Repeat(polarA * 0.18f + polarB * 0.13f, 1f);
        }

        return Mathf.Repeat(faceHueOffset + phase + faceSeed + vertexSeed + spatialSeed, 1f);
    }

    /// <summary>
    /// The four weights 0.36, 0.28, 0.22 and 0.14 sum to 1. Without a resolvable point the hue
    /// steps 0.021 per clamped face index.
    /// </summary>
    float EvaluatePrismaticWashHue(int faceIndex, int vertexIndex, float phase)
    {
        if (TryResolvePrismaticPoint(faceIndex, vertexIndex, out Vector4 point))
        {
            float angleA = Angle01(point.x + point.z * 0.18f, point.y - point.w * 0.12f);
            float angleB = Angle01(point.z + point.x * 0.16f, point.w + point.y * 0.2f);
            float angleC = Angle01(point.x - point.y * 0.14f, point.w + point.z * 0.22f);
            float depth = Mathf.Clamp01(point.magnitude / 2.4f);
            return Mathf.Repeat(faceHueOffset + angleA * 0.36f + angleB * 0.28f + angleC * 0.22f + depth * 0.14f + phase * 0.42f, 1f);
        }

        int count = facePolygons != null ? facePolygons.Count : 0;
        int indexed = Mathf.Clamp(faceIndex, 0, Mathf.Max(0, count - 1));
        return Mathf.Repeat(faceHueOffset + indexed * 0.021f + phase * 0.42f, 1f);
    }

    /// <summary>
    /// A valid vertex index wins; otherwise the face index is clamped, so an out-of-range face uses
    /// the first or last face, and the centroid averages only in-range vertex indices. For example,
    /// polygon {0, 5, 99} with ten vertices averages vertices 0 and 5; a face with none valid
    /// returns false.
    /// </summary>
    bool TryResolvePrismaticPoint(int faceIndex, int vertexIndex, out Vector4 point)
    {
        point = Vector4.zero;
        if (vertices == null || vertices.Length == 0)
        {
            return false;
        }

        if (vertexIndex >= 0 && vertexIndex < vertices.Length)
        {
            point = vertices[vertexIndex];
            return true;
        }

        if (facePolygons == null || facePolygons.Count == 0)
        {
            return false;
        }

        int clampedFaceIndex = Mathf.Clamp(faceIndex, 0, facePolygons.Count - 1);
        int[] polygon = facePolygons[clampedFaceIndex];
        if (polygon == null || polygon.Length == 0)
        {
            return false;
        }

        int used = 0;
        for (int i = 0; i < polygon.Length; i++)
        {
            int vi = polygon[i];
            if (vi >= 0 && vi < vertices.Length)
            {
                point += vertices[vi];
                used++;
            }
        }

        if (used <= 0)
        {
            point = Vector4.zero;
            return false;
        }

        point /= used;
        return true;
    }

    /// <summary>
    /// ColorRamp mode skips HSV entirely. PastelGradient caps saturation at 0.46 and raises value
    /// to at least 0.96, giving washed-out bright colors whatever the settings say.
    /// </summary>
    Color BuildFaceColor(float hue)
    {
        if (faceColorEffectMode == FaceColorEffectMode.ColorRamp)
        {
            return BuildFaceRampColor(hue);
        }

        float saturation = Mathf.Clamp01(faceSaturation);
        float value = Mathf.Clamp01(faceBrightness);

        if (faceColorEffectMode == FaceColorEffectMode.PastelGradient)
        {
            saturation = Mathf.Min(saturation, 0.46f);
            value = Mathf.Max(value, 0.96f);
        }

        Color color = Color.HSVToRGB(Mathf.Repeat(hue, 1f), saturation, value);
        color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
        return color;
    }

    /// <summary>
    /// Uses at most 250 ramp entries and treats the ramp as a loop, the last entry blending back
    /// into the first. For example, four entries at position 0.6: scaled 2.4 blends entry 2 toward
    /// entry 3 by SmoothStep(0.4) ≈ 0.352.
    /// </summary>
    Color BuildFaceRampColor(float position)
    {
        int rampCount = faceColorRamp != null ? Mathf.Min(faceColorRamp.Length, 250) : 0;
        if (rampCount <= 0)
        {
            // An empty ramp degrades to ordinary HSV coloring so the mode still shows something.
            Color fallback = Color.HSVToRGB(Mathf.Repeat(position, 1f), Mathf.Clamp01(faceSaturation), Mathf.Clamp01(faceBrightness));
            fallback.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
            return fallback;
        }

        if (rampCount == 1)
        {
            // A single entry is used as-is; unlike the blended case, brightness does not scale it.
            Color single = faceColorRamp[0];
            single.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
            return single;
        }

        float scaled = Mathf.Repeat(position, 1f) * rampCount;
        int fromIndex = Mathf.FloorToInt(scaled) % rampCount;
        int toIndex = (fromIndex + 1) % rampCount;
        float blend = Mathf.SmoothStep(0f, 1f, scaled - Mathf.Floor(scaled));

        Color color = Color.Lerp(faceColorRamp[fromIndex], faceColorRamp[toIndex], blend);
        color.r = Mathf.Clamp01(color.r * Mathf.Clamp(faceBrightness, 0.05f, 1.25f));
        color.g = Mathf.Clamp01(color.g * Mathf.Clamp(faceBrightness, 0.05f, 1.25f));
        color.b = Mathf.Clamp01(color.b * Mathf.Clamp(faceBrightness, 0.05f, 1.25f));
        color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
        return color;
    }

    /// <summary>
    /// Only duocylinder shapes, or other shapes with continuity above zero, take this path. In
    /// smooth Off mode it colors by the face centroid; otherwise it blends the stepped or cycled
    /// face hue toward a hue taken from the centroid's position.
    /// </summary>
    bool TryEvaluateContinuousSurfaceColor(int faceIndex, float phase, out Color color)
    {
        color = default;

        bool isDuocylinderFamily = proceduralShape == Shape4D.Shape4DType.Duocylinder ||
                                   proceduralShape == Shape4D.Shape4DType.SuperDuocylinder ||
                                   proceduralShape == Shape4D.Shape4DType.BraidedDuocylinder;

        float continuityBlend = Mathf.Clamp01(duocylinderColorContinuity);
        if (!isDuocylinderFamily && continuityBlend <= 0f)
        {
            return false;
        }

        if (facePolygons == null || facePolygons.Count <= 0)
        {
            return false;
        }

        if (vertices == null || vertices.Length == 0)
        {
            return false;
        }

        int count = facePolygons.Count;
        int clampedIndex = Mathf.Clamp(faceIndex, 0, count - 1);
        int[] polygon = facePolygons[clampedIndex];
        if (polygon == null || polygon.Length == 0)
        {
            return false;
        }

        if (useSmoothContinuousSurface &&
            IsContinuousSurfaceColorShape(proceduralShape) &&
            faceColorEffectMode == FaceColorEffectMode.Off)
        {
            Vector4 facePoint4D = Vector4.zero;
            int facePointCount = 0;
            for (int i = 0; i < polygon.Length; i++)
            {
                int vertexIndex = polygon[i];
                if (vertexIndex >= 0 && vertexIndex < vertices.Length)
                {
                    facePoint4D += vertices[vertexIndex];
                    facePointCount++;
                }
            }

            if (facePointCount <= 0)
            {
                return false;
            }

            facePoint4D /= facePointCount;
            color = EvaluateSeamlessContinuousBlendColor(facePoint4D, phase, clampedIndex);
            return true;
        }

        bool duocylinderBayGridValid = true;
        float baseFaceHue = isDuocylinderFamily
            ? ResolveDuocylinderSteppedHue(clampedIndex, count, phase, out duocylinderBayGridValid)
            : EvaluateOriginalFaceCycleHue(clampedIndex, phase);

        if (isDuocylinderFamily && !duocylinderBayGridValid)
        {
            // Returning false on a non-grid duocylinder lets EvaluatePsychedelicColor fall back to
            // the plain index-cycled hue.
            return false;
        }

        if (!TryEvaluateContinuousFaceHue(polygon, isDuocylinderFamily, phase, out float coloreHue))
        {
            return false;
        }

        // Same short-way hue blend as the per-vertex path, with the offset applied afterward.
        float resolvedHue = Mathf.Repeat(Mathf.LerpAngle(baseFaceHue * 360f, coloreHue * 360f, continuityBlend) / 360f, 1f);
        resolvedHue = Mathf.Repeat(resolvedHue + faceHueOffset, 1f);
        color = BuildFaceColor(resolvedHue);
        return true;
    }

    /// <summary>
    /// Detects whether the faces form a square grid and gives each cell a hue stepped along its
    /// diagonal. Triangle meshes whose count divides into four triangles per cell use colorUnit 4.
    /// For example, 64 triangles give a 4×4 grid: face 37 is cell 9, x 2, y 1, layer 1, hue (3/4) +
    /// 1/16 + phase = 0.8125 + phase. Expects facePolygons to hold at least one face.
    /// </summary>
    float ResolveDuocylinderSteppedHue(int clampedIndex, int faceCount, float phase, out bool validTopology)
    {
        validTopology = false;

        int colorUnit = 1;
        int gridDim = 0;
        if (facePolygons[0] != null && facePolygons[0].Length == 3 && faceCount % 4 == 0)
        {
            int quarterCount = faceCount / 4;
            int candidate = Mathf.RoundToInt(Mathf.Sqrt(quarterCount));
            if (candidate > 0 && candidate * candidate == quarterCount)
            {
                gridDim = candidate;
                colorUnit = 4;
            }
        }

        // Otherwise the face count itself must be a perfect square, e.g. 100 faces give a 10×10
        // grid; anything else returns the index-cycled hue with validTopology false.
        if (gridDim <= 0)
        {
            int candidate = Mathf.RoundToInt(Mathf.Sqrt(faceCount));
            if (candidate <= 0 || candidate * candidate != faceCount)
            {
                return EvaluateOriginalFaceCycleHue(clampedIndex, phase);
            }

            gridDim = candidate;
        }

        int faceColorIndex = colorUnit > 1 ? clampedIndex / colorUnit : clampedIndex;
        int xStep = faceColorIndex / gridDim;
        int yStep = faceColorIndex % gridDim;
        // The small layer shift separates the four triangles in a cell without reaching the next
        // cell's hue step.
        float layerShift = colorUnit > 1 ? (clampedIndex % colorUnit) / (float)(gridDim * colorUnit) : 0f;

        validTopology = true;
        return Mathf.Repeat((float)(xStep + yStep) / gridDim + layerShift + phase, 1f);
    }

    /// <summary>
    /// Negative indices count as 0 and the stride is clamped to 0.01..1, e.g. stride 0.1, face 13
    /// and phase 0.5 give 1.8, which wraps to hue 0.8.
    /// </summary>
    float EvaluateOriginalFaceCycleHue(int faceIndex, float phase)
    {
        return Mathf.Repeat(Mathf.Max(0, faceIndex) * Mathf.Clamp(psychedelicFaceHueStride, 0.01f, 1f) + phase, 1f);
    }

    /// <summary>
    /// Same cycling as the face version, driven by vertex index and its own stride.
    /// </summary>
    float EvaluateOriginalVertexCycleHue(int vertexIndex, float phase)
    {
        return Mathf.Repeat(Mathf.Max(0, vertexIndex) * Mathf.Clamp(psychedelicVertexHueStride, 0.01f, 1f) + phase, 1f);
    }

    /// <summary>
    /// Averages the polygon's in-range vertices and colors that centroid; returns false if none are
    /// valid. The vertices array must already be non-null.
    /// </summary>
    bool TryEvaluateContinuousFaceHue(int[] polygon, bool preferDuocylinderRings, float phase, out float hue)
    {
        hue = 0f;
        Vector4 facePoint4D = Vector4.zero;
        int pointCount = 0;

        for (int i = 0; i < polygon.Length; i++)
        {
            int vertexIndex = polygon[i];
            if (vertexIndex < 0 || vertexIndex >= vertices.Length)
            {
                continue;
            }

            facePoint4D += vertices[vertexIndex];
            pointCount++;
        }

        if (pointCount <= 0)
        {
            return false;
        }

        facePoint4D /= pointCount;
        return TryEvaluateContinuousPointHue(facePoint4D, preferDuocylinderRings, phase, out hue);
    }
}
