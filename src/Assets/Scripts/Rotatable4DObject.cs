/*
 * Turns the projected vertices and cells of a 4D model into shell geometry and colors, and picks
 * the shell triangles facing a camera. Surface colors come from a (u, v, phase) sample that the
 * active face color effect mode shapes. Each cell is voxelized by testing voxel centers against
 * its outward face planes, and the voxels are unioned into one shared occupancy array. The
 * boundary of that array is then extracted as quads. That array uses one x-fastest index layout,
 * so rasterization and mesh extraction must be given the same three resolutions. Shell triangles
 * for a camera come from per-cell face candidates, deduplicated across cells, with a fallback to
 * every face polygon.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class Rotatable4DObject : MonoBehaviour, IRotatable4D
{
    /// <summary>
    /// Returns false when the mode has no case here or FacePalette has no colors, so the caller can
    /// pick another color source. Every other mode writes a color and returns true.
    /// </summary>
    private bool TryEvaluateShellFaceEffectColor(float u, float v, float phase, out Color color)
    {
        color = default;

        // Repeat wraps the coordinates into [0,1), so 1.25 behaves like 0.25 and every pattern
        // below tiles across the surface.
        float wrappedU = Mathf.Repeat(u, 1f);
        float wrappedV = Mathf.Repeat(v, 1f);
        // The 1.55 scale makes the corners saturate. A corner is about 0.707 from the center,
        // giving 1.096, which clamps to 1. The point (0.75, 0.5) gives 0.25 × 1.55 = 0.3875.
        float radialDistance = Mathf.Clamp01(Vector2.Distance(new Vector2(wrappedU, wrappedV), new Vector2(0.5f, 0.5f)) * 1.55f);
        // Weighted diagonal gradient: u = v = 0.5 gives 0.29 + 0.21 = 0.5, and it wraps back to 0
        // as the sum crosses 1.
        float diagonalField = Mathf.Repeat(wrappedU * 0.58f + wrappedV * 0.42f, 1f);
        // Mixes a linear gradient, the radial term, a sine wobble of at most ±0.075 and a slow
        // phase drift, then wraps. With faceHueOffset, u, v and phase all 0, the radial term is 1,
        // so the position is 0.31.
        float rampPosition = Mathf.Repeat(
            faceHueOffset +
            wrappedU * 0.64f +
            wrappedV * 0.49f +
            radialDistance * 0.31f +
            Mathf.Sin(wrappedU * 5.1f + wrappedV * 3.7f + phase * 0.22f) * 0.075f +
            phase * 0.08f,
            1f);
        FaceColorEffectMode resolvedMode = faceColorEffectMode;
        switch (resolvedMode)
        {
            // Ignores u and v: the whole face shares one hue, and that hue moves one full cycle
            // for each unit of phase.
            case FaceColorEffectMode.SolidStrobe:
                color = BuildFaceColor(Mathf.Repeat(faceHueOffset + phase, 1f));
                return true;
            case FaceColorEffectMode.HueOrbit:
                // Same hue sweep as SolidStrobe, shifted by at most 0.18 along the diagonal field
                // so the face shows a slight gradient.
                color = BuildFaceColor(Mathf.Repeat(faceHueOffset + phase + diagonalField * 0.18f, 1f));
                return true;
            // Both modes share the same ramp position here.
            case FaceColorEffectMode.PastelGradient:
            case FaceColorEffectMode.ColorRamp:
                color = BuildFaceColor(rampPosition);
                return true;
            case FaceColorEffectMode.FacePalette:
                if (facePaletteColors != null && facePaletteColors.Length > 0)
                {
                    // Scales the ramp position to a palette slot. A position of 0.31 with 5 colors
                    // gives floor(1.55) = 1. The clamp keeps the index in range even if the
                    // position reaches 1.
                    int paletteIndex = Mathf.Clamp(
                        Mathf.FloorToInt(rampPosition * facePaletteColors.Length),
                        0,
                        facePaletteColors.Length - 1);
                    color = facePaletteColors[paletteIndex];
                    // Brightness is limited to 0.05–1.25 and each channel is clamped back to 0–1.
                    // The palette entry's own alpha is replaced by faceOpacity.
                    float brightnessScale = Mathf.Clamp(faceBrightness, 0.05f, 1.25f);
                    color.r = Mathf.Clamp01(color.r * brightnessScale);
                    color.g = Mathf.Clamp01(color.g * brightnessScale);
                    color.b = Mathf.Clamp01(color.b * brightnessScale);
                    color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                    return true;
                }
                // A null or empty palette leaves color at default and reports failure.
                return false;
            case FaceColorEffectMode.PrismaticWash:
                color = BuildFaceColor(Mathf.Repeat(rampPosition + diagonalField * 0.16f + phase * 0.28f, 1f));
                return true;
            case FaceColorEffectMode.SpectralFilament:
                color = EvaluateSpectralFilamentShellColor(wrappedU, wrappedV, radialDistance, diagonalField, phase);
                return true;
            case FaceColorEffectMode.Iridescent:
            {
                Color baseColor = BuildFaceColor(Mathf.Repeat(faceHueOffset + wrappedU * 0.22f + wrappedV * 0.30f + phase * 0.18f, 1f));
                // Oscillates between 0 and 1 across the face and over time, choosing the blend
                // between the cyan-like and yellow-like accents.
                float interferenceMix = 0.5f + Mathf.Sin(phase * 3.2f + wrappedU * 6.2f - wrappedV * 4.1f) * 0.5f;
                Color accentA = new Color(0.10f, 0.86f, 1f, baseColor.a);
                Color accentB = new Color(1f, 0.94f, 0.40f, baseColor.a);
                Color interference = Color.Lerp(accentA, accentB, interferenceMix);
                // Moves the base hue 42% of the way toward the interference accent.
                color = Color.Lerp(baseColor, interference, 0.42f);
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }
            case FaceColorEffectMode.ContourBands:
            {
                float contourPhase = Mathf.Repeat(radialDistance * 7f + phase * 0.08f, 1f);
                // Triangle wave with smoothed edges: contourPhase 0 gives 0, 0.25 gives 0.5, 0.5
                // gives 1, and it falls back to 0 at 1. The factor 7 puts seven bands between the
                // center and radialDistance 1.
                float contourMix = contourPhase < 0.5f
                    ? Mathf.SmoothStep(0f, 1f, contourPhase * 2f)
                    : Mathf.SmoothStep(1f, 0f, (contourPhase - 0.5f) * 2f);
                Color innerColor = BuildFaceColor(Mathf.Repeat(faceHueOffset + 0.56f + radialDistance * 0.18f, 1f));
                Color outerColor = BuildFaceColor(Mathf.Repeat(faceHueOffset + 0.12f + radialDistance * 0.12f, 1f));
                color = Color.Lerp(innerColor, outerColor, contourMix);
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }
            case FaceColorEffectMode.HologramScanlines:
            {
                // Nine scanlines span v. Each is bright (1) for the first 22% of its period and
                // dim (0.24) for the rest, and they scroll with phase.
                float scanline = Mathf.Repeat(wrappedV * 9f + phase * 0.62f, 1f) < 0.22f ? 1f : 0.24f;
                Color hologramBackbone = new Color(0.08f, 0.70f, 1f, faceOpacity);
                color = Color.Lerp(hologramBackbone * 0.55f, new Color(0.72f, 1f, 1f, faceOpacity), scanline);
                // With faceOpacity 1, a bright line gets alpha 0.86 and a dim line gets 0.42 +
                // 0.44 × 0.24 ≈ 0.53. This replaces the alpha that was scaled by 0.55 on the line
                // above.
                color.a = Mathf.Clamp(faceOpacity * Mathf.Lerp(0.42f, 0.86f, scanline), 0.05f, 1f);
                return true;
            }
            case FaceColorEffectMode.Heatmap:
            {
                // Heat rises mostly with v and radial distance. The sine completes one period
                // across u (6.28318 ≈ 2π) and adds at most ±0.06.
                float heat = Mathf.Clamp01(wrappedV * 0.62f + radialDistance * 0.38f + Mathf.Sin(phase * 1.2f + wrappedU * 6.28318f) * 0.06f);
                Color cold = new Color(0.02f, 0.16f, 0.95f, faceOpacity);
                Color mid = new Color(1f, 0.82f, 0.08f, faceOpacity);
                Color hot = new Color(1f, 0.05f, 0.02f, faceOpacity);
                // Two gradient segments split at heat 0.58. Heat 0.29 maps to t = 0.5 on the
                // cold–mid segment, and heat 0.79 to t = 0.5 on the mid–hot segment.
                color = heat < 0.58f
                    ? Color.Lerp(cold, mid, Mathf.SmoothStep(0f, 1f, heat / 0.58f))
                    : Color.Lerp(mid, hot, Mathf.SmoothStep(0f, 1f, (heat - 0.58f) / 0.42f));
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }
            case FaceColorEffectMode.LiquidMetal:
            {
                // Perlin noise drifts in opposite directions on the two axes as phase advances, so
                // the pattern slides diagonally.
                float oilField = Mathf.PerlinNoise(wrappedU * 3.3f + phase * 0.26f, wrappedV * 4.1f - phase * 0.18f);
                Color steel = new Color(0.48f, 0.55f, 0.62f, faceOpacity);
                Color chrome = new Color(0.92f, 0.98f, 1f, faceOpacity);
                Color tint = Color.HSVToRGB(Mathf.Repeat(faceHueOffset + oilField * 0.36f + phase * 0.06f, 1f), 0.42f, 1f);
                // HSVToRGB returns an opaque color, so the tint is given the face opacity before
                // blending.
                tint.a = faceOpacity;
                // The exponent 1.7 biases the noise toward steel: a noise value of 0.5 becomes
                // about 0.31 toward chrome. The tint then takes 24% of the result.
                color = Color.Lerp(Color.Lerp(steel, chrome, Mathf.Pow(oilField, 1.7f)), tint, 0.24f);
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }
            case FaceColorEffectMode.GlassGel:
            {
                // One full sine cycle along the u + v diagonal, remapped to 0–1.
                float gel = Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin((wrappedU + wrappedV) * Mathf.PI * 2f + phase * 0.72f));
                Color aqua = new Color(0.18f, 0.92f, 1f, faceOpacity);
                Color violet = new Color(0.62f, 0.48f, 1f, faceOpacity);
                color = Color.Lerp(aqua, violet, gel);
                color = Color.Lerp(color, Color.white, 0.18f);
                // Glass is more transparent than the other modes: opacity 1 becomes alpha 0.68,
                // and alpha never exceeds 0.86.
                color.a = Mathf.Clamp(faceOpacity * 0.68f, 0.05f, 0.86f);
                return true;
            }
            case FaceColorEffectMode.MoireRipple:
            {
                // The sum of two sines lies in [-2, 2]. The next line maps that range onto [0, 1]:
                // -2 gives 0, 0 gives 0.5 and 2 gives 1.
                float ripple = Mathf.Sin(wrappedU * 18f + phase * 1.10f) + Mathf.Sin(wrappedV * 20f - phase * 0.92f);
                float rippleMix = Mathf.Clamp01(0.5f + 0.25f * ripple);
                Color left = BuildFaceColor(Mathf.Repeat(faceHueOffset + 0.55f, 1f));
                Color right = BuildFaceColor(Mathf.Repeat(faceHueOffset + 0.05f, 1f));
                color = Color.Lerp(left, right, Mathf.SmoothStep(0f, 1f, rippleMix));
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }
            case FaceColorEffectMode.StarfieldShimmer:
            {
                // Only noise values above 0.86 are treated as sparkles. Everything else keeps the
                // dark-to-nebula radial gradient.
                float sparkle = Mathf.PerlinNoise(wrappedU * 9.7f + phase * 0.12f, wrappedV * 7.3f);
                Color backdrop = new Color(0.02f, 0.03f, 0.15f, faceOpacity);
                Color nebula = new Color(0.18f, 0.20f, 0.55f, faceOpacity);
                color = Color.Lerp(backdrop, nebula, radialDistance);
                if (sparkle > 0.86f)
                {
                    color = Color.Lerp(color, Color.white, Mathf.SmoothStep(0.86f, 1f, sparkle));
                }
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }
            case FaceColorEffectMode.CellularVoronoi:
            {
                // Two noise fields are sampled at different offsets and scales. Their absolute
                // difference is small along the curves where they cross.
                float cellA = Mathf.PerlinNoise((wrappedU + 3f) * 2.2f + phase * 0.08f, (wrappedV + 3f) * 2.2f);
                float cellB = Mathf.PerlinNoise((wrappedU + 1.7f) * 3.1f, (wrappedV + 1.7f) * 3.1f - phase * 0.08f);
                float cellularDistance = Mathf.Abs(cellA - cellB);
                Color inner = BuildFaceColor(Mathf.Repeat(faceHueOffset + cellA * 0.45f, 1f));
                Color outer = new Color(0.86f, 1f, 0.72f, faceOpacity);
                color = Color.Lerp(outer, inner, Mathf.SmoothStep(0.02f, 0.32f, cellularDistance));
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }
            case FaceColorEffectMode.CheckerGrid:
            {
                // An 8×8 checkerboard that scrolls with phase. u = 0.3 at phase 0 gives column
                // floor(2.4) = 2.
                int gridX = Mathf.FloorToInt((wrappedU + phase * 0.06f) * 8f);
                int gridY = Mathf.FloorToInt((wrappedV - phase * 0.04f) * 8f);
                // The parity test also works for negative cells, which appear once v − 0.04·phase
                // drops below 0, because -1 & 1 is 1 in two's complement.
                bool alpha = ((gridX + gridY) & 1) == 0;
                Color a = BuildFaceColor(Mathf.Repeat(faceHueOffset + 0.58f, 1f));
                Color b = BuildFaceColor(Mathf.Repeat(faceHueOffset + 0.08f, 1f));
                color = alpha ? a : b;
                // Lightens the even cells by 8% and the odd cells by 22% toward white, so the two
                // hues also differ in brightness.
                color = Color.Lerp(color, Color.white, alpha ? 0.08f : 0.22f);
                color.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
                return true;
            }
            default:
                // Any mode without a case here reports failure and leaves color at default.
                return false;
        }
    }

    /// <summary>
    /// Cyclic six-segment gradient. Each segment's end color equals the next segment's start color,
    /// and the last segment returns to the first color, so the ramp has no seams as position wraps.
    /// </summary>
    private static Color EvaluateNoPinkShellPalette(float position)
    {
        position = Mathf.Repeat(position, 1f);
        // Position 0.25 gives segmentPosition 1.5, so segment 1 with localT = smoothstep(0.5) =
        // 0.5. Position 0.5 lands exactly at the start of segment 3.
        float segmentPosition = position * 6f;
        int segmentIndex = Mathf.FloorToInt(segmentPosition);
        float localT = Mathf.SmoothStep(0f, 1f, segmentPosition - Mathf.Floor(segmentPosition));
        Color a;
        Color b;
        switch (segmentIndex)
        {
            case 0:
                a = new Color(0.05f, 0.14f, 0.95f, 1f);
                b = new Color(0.00f, 0.66f, 1.00f, 1f);
                break;
            case 1:
                a = new Color(0.00f, 0.66f, 1.00f, 1f);
                b = new Color(0.00f, 0.95f, 0.78f, 1f);
                break;
            case 2:
                a = new Color(0.00f, 0.95f, 0.78f, 1f);
                b = new Color(0.48f, 1.00f, 0.18f, 1f);
                break;
            case 3:
                a = new Color(0.48f, 1.00f, 0.18f, 1f);
                b = new Color(1.00f, 0.84f, 0.12f, 1f);
                break;
            case 4:
                a = new Color(1.00f, 0.84f, 0.12f, 1f);
                b = new Color(0.08f, 0.36f, 1.00f, 1f);
                break;
            // Covers segment 5 and any index past it.
            default:
                a = new Color(0.08f, 0.36f, 1.00f, 1f);
                b = new Color(0.05f, 0.14f, 0.95f, 1f);
                break;
        }

        return Color.Lerp(a, b, localT);
    }

    /// <summary>
    /// Writes two triangles, (i00, i10, i11) and (i00, i11, i01), which share the diagonal i00–i11.
    /// The caller must leave six free slots at cursor and use the returned cursor for the next
    /// quad.
    /// </summary>
    private static int AddQuadTriangles(int[] buffer, int cursor, int i00, int i10, int i11, int i01)
    {
        buffer[cursor++] = i00;
        buffer[cursor++] = i10;
        buffer[cursor++] = i11;
        buffer[cursor++] = i00;
        buffer[cursor++] = i11;
        buffer[cursor++] = i01;
        return cursor;
    }

    /// <summary>
    /// Gives the largest bounds axis ShellVoxelResolution cells and scales the other axes in
    /// proportion, with at least 8 cells each. Size (2, 1, 0.5) with a resolution of 64 gives a
    /// scale of 32, so 64 × 32 × 16.
    /// </summary>
    private void ResolveShellVoxelResolution(Vector3 boundsSize, out int resolutionX, out int resolutionY, out int resolutionZ)
    {
        float largestDimension = Mathf.Max(boundsSize.x, Mathf.Max(boundsSize.y, boundsSize.z));
        // Near-zero bounds use scale 1, so every axis falls to the 8-cell minimum instead of
        // dividing by almost zero.
        float voxelScale = largestDimension > 0.0001f
            ? (ShellVoxelResolution / largestDimension)
            : 1f;

        resolutionX = Mathf.Clamp(Mathf.CeilToInt(boundsSize.x * voxelScale), 8, ShellVoxelResolution);
        resolutionY = Mathf.Clamp(Mathf.CeilToInt(boundsSize.y * voxelScale), 8, ShellVoxelResolution);
        resolutionZ = Mathf.Clamp(Mathf.CeilToInt(boundsSize.z * voxelScale), 8, ShellVoxelResolution);
    }

    /// <summary>
    /// Same proportional sizing as ResolveShellVoxelResolution, but the cap comes from the
    /// argument.
    /// </summary>
    private void ResolveCustomShellVoxelResolution(
        Vector3 boundsSize,
        int maxResolution,
        out int resolutionX,
        out int resolutionY,
        out int resolutionZ)
    {
        // Raises the cap to at least 8 so the clamps below always have min ≤ max. A request of 4
        // becomes an 8-cell cap.
        int resolvedMaxResolution = Mathf.Max(8, maxResolution);
        float largestDimension = Mathf.Max(boundsSize.x, Mathf.Max(boundsSize.y, boundsSize.z));
        float voxelScale = largestDimension > 0.0001f
            ? (resolvedMaxResolution / largestDimension)
            : 1f;

        resolutionX = Mathf.Clamp(Mathf.CeilToInt(boundsSize.x * voxelScale), 8, resolvedMaxResolution);
        resolutionY = Mathf.Clamp(Mathf.CeilToInt(boundsSize.y * voxelScale), 8, resolvedMaxResolution);
        resolutionZ = Mathf.Clamp(Mathf.CeilToInt(boundsSize.z * voxelScale), 8, resolvedMaxResolution);
    }

    /// <summary>
    /// Colors a voxel mesh by projecting each vertex onto the XY plane of the mesh bounds. Depth
    /// (z) never affects the color.
    /// </summary>
    private void ApplyShellColorToVoxelMesh(
        Vector3[] verticesBuffer,
        float colorPhase,
        Color[] colorsBuffer)
    {
        // On null or mismatched buffers the colors are left untouched, because the loops below
        // index both arrays with the same counter.
        if (verticesBuffer == null ||
            colorsBuffer == null ||
            verticesBuffer.Length != colorsBuffer.Length)
        {
            return;
        }

        // With animation off every vertex is plain white, and the face effect is never evaluated.
        if (!animatePsychedelicFaces)
        {
            for (int i = 0; i < colorsBuffer.Length; i++)
            {
                colorsBuffer[i] = Color.white;
            }
            return;
        }

        // Seeding the bounds at the first vertex, rather than at the origin, keeps the origin out
        // of the box.
        Bounds bounds = new Bounds(verticesBuffer[0], Vector3.zero);
        for (int i = 1; i < verticesBuffer.Length; i++)
        {
            bounds.Encapsulate(verticesBuffer[i]);
        }

        Vector3 boundsSize = bounds.size;
        // A flat axis gets inverse 0, so every vertex on that axis samples coordinate 0 instead of
        // dividing by zero.
        float inverseWidth = boundsSize.x > 0.0001f ? 1f / boundsSize.x : 0f;
        float inverseHeight = boundsSize.y > 0.0001f ? 1f / boundsSize.y : 0f;

        for (int i = 0; i < verticesBuffer.Length; i++)
        {
            Vector3 localPoint = verticesBuffer[i];
            // u and v are normalized to 0–1 across the bounds. A vertex at min.x gets u = 0, and
            // one at max.x gets u = 1.
            float u = Mathf.Clamp01((localPoint.x - bounds.min.x) * inverseWidth);
            float v = Mathf.Clamp01((localPoint.y - bounds.min.y) * inverseHeight);
            colorsBuffer[i] = EvaluateShellSurfaceColor(u, v, colorPhase);
        }
    }

    /// <summary>
    /// Marks every voxel whose center lies inside the projected convex cell. It only sets flags,
    /// never clears them, so calling it for several cells builds their union. Returns true only
    /// when this cell filled at least one voxel.
    /// </summary>
    private bool RasterizeShellCellOccupancy(
        Cell4D cell,
        Vector3[] projectedVertices,
        Vector3 gridMin,
        Vector3 voxelSize,
        int resolutionX,
        int resolutionY,
        int resolutionZ,
        bool[] occupied)
    {
        // Four vertices and four faces are the minimum for a closed solid such as a tetrahedron,
        // so anything smaller is rejected.
        if (cell == null || cell.VertexIndices == null || cell.VertexIndices.Length < 4 ||
            cell.FaceIndices == null || cell.FaceIndices.Length < 4)
        {
            return false;
        }

        if (!TryBuildCellBounds(cell, projectedVertices, out Bounds cellBounds, out Vector3 cellCentroid))
        {
            return false;
        }

        List<CellFacePlane> facePlanes = BuildCellFacePlanes(cell, projectedVertices, cellCentroid);
        // Fewer than four usable planes cannot enclose a volume, and the inside test would accept
        // far too much.
        if (facePlanes.Count < 4)
        {
            return false;
        }

        bool filledVoxel = false;
        // Floor on the min side and ceil on the max side can take in one extra voxel per axis. The
        // plane test below rejects the extras, and the clamps keep the range inside the grid.
        int minX = Mathf.Clamp(Mathf.FloorToInt((cellBounds.min.x - gridMin.x) / voxelSize.x), 0, resolutionX - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt((cellBounds.min.y - gridMin.y) / voxelSize.y), 0, resolutionY - 1);
        int minZ = Mathf.Clamp(Mathf.FloorToInt((cellBounds.min.z - gridMin.z) / voxelSize.z), 0, resolutionZ - 1);
        int maxX = Mathf.Clamp(Mathf.CeilToInt((cellBounds.max.x - gridMin.x) / voxelSize.x), 0, resolutionX - 1);
        int maxY = Mathf.Clamp(Mathf.CeilToInt((cellBounds.max.y - gridMin.y) / voxelSize.y), 0, resolutionY - 1);
        int maxZ = Mathf.Clamp(Mathf.CeilToInt((cellBounds.max.z - gridMin.z) / voxelSize.z), 0, resolutionZ - 1);

        for (int z = minZ; z <= maxZ; z++)
        {
            // Sampling at the voxel center (index + 0.5) makes a voxel's membership independent of
            // which of its corners touch the cell.
            float sampleZ = gridMin.z + ((z + 0.5f) * voxelSize.z);
            for (int y = minY; y <= maxY; y++)
            {
                float sampleY = gridMin.y + ((y + 0.5f) * voxelSize.y);
                for (int x = minX; x <= maxX; x++)
                {
                    float sampleX = gridMin.x + ((x + 0.5f) * voxelSize.x);
                    Vector3 samplePoint = new Vector3(sampleX, sampleY, sampleZ);
                    if (!IsPointInsideShellCell(samplePoint, facePlanes))
                    {
                        continue;
                    }

                    // x varies fastest, then y, then z. BuildVoxelBoundaryMesh and TryAddVoxelFace
                    // read the array with the same formula.
                    int sampleIndex = (z * resolutionY * resolutionX) + (y * resolutionX) + x;
                    occupied[sampleIndex] = true;
                    filledVoxel = true;
                }
            }
        }

        return filledVoxel;
    }

    /// <summary>
    /// Averages the vertices whose indices are valid and boxes them. Invalid indices are skipped
    /// instead of failing the cell, but fewer than four valid vertices makes the cell unusable.
    /// </summary>
    private bool TryBuildCellBounds(
        Cell4D cell,
        Vector3[] projectedVertices,
        out Bounds bounds,
        out Vector3 centroid)
    {
        bounds = default;
        centroid = Vector3.zero;
        int validVertexCount = 0;

        for (int i = 0; i < cell.VertexIndices.Length; i++)
        {
            int vertexIndex = cell.VertexIndices[i];
            if (!IsValidProjectedVertexIndex(vertexIndex, projectedVertices.Length))
            {
                continue;
            }

            Vector3 projectedVertex = projectedVertices[vertexIndex];
            // The first valid vertex starts the box at zero size, so no default origin is included
            // in it.
            if (validVertexCount == 0)
            {
                bounds = new Bounds(projectedVertex, Vector3.zero);
            }
            else
            {
                bounds.Encapsulate(projectedVertex);
            }

            centroid += projectedVertex;
            validVertexCount++;
        }

        if (validVertexCount < 4)
        {
            return false;
        }

        centroid /= validVertexCount;
        return true;
    }

    /// <summary>
    /// Builds one plane per distinct, non-degenerate face of the cell. Each plane is anchored at
    /// the face centroid, and its unit normal points away from the cell centroid.
    /// </summary>
    private List<CellFacePlane> BuildCellFacePlanes(
        Cell4D cell,
        Vector3[] projectedVertices,
        Vector3 cellCentroid)
    {
        List<CellFacePlane> facePlanes = new List<CellFacePlane>(cell.FaceIndices.Length);
        HashSet<string> seenFaces = new HashSet<string>();

        for (int i = 0; i < cell.FaceIndices.Length; i++)
        {
            int faceIndex = cell.FaceIndices[i];
            if (faceIndex < 0 || faceIndex >= facePolygons.Count)
            {
                continue;
            }

            List<int> orderedPolygon = BuildProjectionOrderedPolygon(facePolygons[faceIndex], projectedVertices);
            if (orderedPolygon.Count < 3)
            {
                continue;
            }

            // Faces that produce the same key are counted once, so a repeated face index does not
            // add a duplicate plane.
            string shellKey = BuildShellCandidateKey(faceIndex, orderedPolygon);
            if (!seenFaces.Add(shellKey))
            {
                continue;
            }

            Vector3 faceCentroid = Vector3.zero;
            for (int p = 0; p < orderedPolygon.Count; p++)
            {
                faceCentroid += projectedVertices[orderedPolygon[p]];
            }
            faceCentroid /= orderedPolygon.Count;

            Vector3 normal = Vector3.zero;
            // Fan triangulation from vertex 0: a quad adds the cross products of triangles (0,1,2)
            // and (0,2,3). The sum is an area-weighted normal, which holds up better on slightly
            // non-planar polygons than any single triangle.
            for (int p = 1; p + 1 < orderedPolygon.Count; p++)
            {
                Vector3 a = projectedVertices[orderedPolygon[p]] - projectedVertices[orderedPolygon[0]];
                Vector3 b = projectedVertices[orderedPolygon[p + 1]] - projectedVertices[orderedPolygon[0]];
                normal += Vector3.Cross(a, b);
            }

            // Collinear or collapsed polygons give an almost-zero normal and are skipped, because
            // they cannot define a side.
            if (normal.sqrMagnitude <= 0.000001f)
            {
                continue;
            }

            normal.Normalize();

            // Pointing the normal away from the cell centroid makes "in front of the plane" mean
            // "outside the cell". This holds when the cell is convex.
            if (Vector3.Dot(normal, faceCentroid - cellCentroid) < 0f)
            {
                normal = -normal;
            }

            facePlanes.Add(new CellFacePlane
            {
                point = faceCentroid,
                normal = normal
            });
        }

        return facePlanes;
    }

    /// <summary>
    /// A point is inside when it is no more than epsilon in front of every plane. Points on a face,
    /// or up to 0.01 units past it, still count as inside. An empty plane list accepts every point.
    /// </summary>
    private bool IsPointInsideShellCell(Vector3 point, List<CellFacePlane> planes)
    {
        const float epsilon = 0.01f;
        for (int i = 0; i < planes.Count; i++)
        {
            CellFacePlane plane = planes[i];
            float signedDistance = Vector3.Dot(plane.normal, point - plane.point);
            if (signedDistance > epsilon)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Emits one quad for each side of an occupied voxel whose neighbor is empty or outside the
    /// grid, so faces between two occupied voxels never appear. Quads do not share vertices.
    /// Returns true only if at least one triangle was produced. occupied must hold resolutionX ×
    /// resolutionY × resolutionZ entries.
    /// </summary>
    private bool BuildVoxelBoundaryMesh(
        bool[] occupied,
        Vector3 gridMin,
        Vector3 voxelSize,
        int resolutionX,
        int resolutionY,
        int resolutionZ,
        out Vector3[] verticesArray,
        out int[] trianglesArray,
        out Color[] colorArray,
        out int[] sourceIndicesArray,
        out int[] faceIndicesArray)
    {
        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        List<Color> colors = new List<Color>();
        List<int> sourceIndices = new List<int>();
        List<int> faceIndices = new List<int>();

        for (int z = 0; z < resolutionZ; z++)
        {
            for (int y = 0; y < resolutionY; y++)
            {
                for (int x = 0; x < resolutionX; x++)
                {
                    int voxelIndex = (z * resolutionY * resolutionX) + (y * resolutionX) + x;
                    if (!occupied[voxelIndex])
                    {
                        continue;
                    }

                    // Minimum corner of the voxel. The quad builder adds voxelSize to get the
                    // opposite corner.
                    Vector3 baseMin = new Vector3(
                        gridMin.x + x * voxelSize.x,
                        gridMin.y + y * voxelSize.y,
                        gridMin.z + z * voxelSize.z);

                    // Axis 0, 1 and 2 are x, y and z. positiveSide selects the face at the voxel's
                    // max coordinate, and each call names the neighbor across that face.
                    TryAddVoxelFace(x - 1, y, z, resolutionX, resolutionY, resolutionZ, occupied, baseMin, voxelSize, 0, false, vertices, triangles, colors, sourceIndices, faceIndices);
                    TryAddVoxelFace(x + 1, y, z, resolutionX, resolutionY, resolutionZ, occupied, baseMin, voxelSize, 0, true, vertices, triangles, colors, sourceIndices, faceIndices);
                    TryAddVoxelFace(x, y - 1, z, resolutionX, resolutionY, resolutionZ, occupied, baseMin, voxelSize, 1, false, vertices, triangles, colors, sourceIndices, faceIndices);
                    TryAddVoxelFace(x, y + 1, z, resolutionX, resolutionY, resolutionZ, occupied, baseMin, voxelSize, 1, true, vertices, triangles, colors, sourceIndices, faceIndices);
                    TryAddVoxelFace(x, y, z - 1, resolutionX, resolutionY, resolutionZ, occupied, baseMin, voxelSize, 2, false, vertices, triangles, colors, sourceIndices, faceIndices);
                    TryAddVoxelFace(x, y, z + 1, resolutionX, resolutionY, resolutionZ, occupied, baseMin, voxelSize, 2, true, vertices, triangles, colors, sourceIndices, faceIndices);
                }
            }
        }

        // Every vertex gets white color and -1 source and face indices, so callers must recolor
        // the vertices, for example with ApplyShellColorToVoxelMesh.
        verticesArray = vertices.ToArray();
        trianglesArray = triangles.ToArray();
        colorArray = colors.ToArray();
        sourceIndicesArray = sourceIndices.ToArray();
        faceIndicesArray = faceIndices.ToArray();
        return trianglesArray.Length >= 3;
    }

    private void TryAddVoxelFace(
        int neighborX,
        int neighborY,
        int neighborZ,
        int resolutionX,
        int resolutionY,
        int resolutionZ,
        bool[] occupied,
        Vector3 baseMin,
        Vector3 voxelSize,
        int axis,
        bool positiveSide,
        List<Vector3> vertices,
        List<int> triangles,
        List<Color> colors,
        List<int> sourceIndices,
        List<int> faceIndices)
    {
        // A neighbor outside the grid counts as empty, so occupied voxels on the grid border still
        // get their outer faces.
        if (neighborX >= 0 && neighborX < resolutionX &&
            neighborY >= 0 && neighborY < resolutionY &&
            neighborZ >= 0 && neighborZ < resolutionZ)
        {
            int neighborIndex = (neighborZ * resolutionY * resolutionX) + (neighborY * resolutionX) + neighborX;
            if (occupied[neighborIndex])
            {
                return;
            }
        }

        Vector3[] quad = BuildVoxelFaceQuad(baseMin, voxelSize, axis, positiveSide);
        int start = vertices.Count;
        for (int i = 0; i < quad.Length; i++)
        {
            vertices.Add(quad[i]);
            colors.Add(Color.white);
            sourceIndices.Add(-1);
            faceIndices.Add(-1);
        }

        // On the positive side, (v1 − v0) × (v2 − v0) points along +axis. The reversed order on
        // the negative side flips it, so every emitted face's normal points out of its voxel.
        if (positiveSide)
        {
            triangles.Add(start);
            triangles.Add(start + 1);
            triangles.Add(start + 2);
            triangles.Add(start);
            triangles.Add(start + 2);
            triangles.Add(start + 3);
        }
        else
        {
            triangles.Add(start);
            triangles.Add(start + 2);
            triangles.Add(start + 1);
            triangles.Add(start);
            triangles.Add(start + 3);
            triangles.Add(start + 2);
        }
    }

    /// <summary>
    /// Returns the four corners of one voxel face in a fixed loop order. TryAddVoxelFace relies on
    /// this order for its winding. Any axis other than 0 or 1 is treated as z.
    /// </summary>
    private Vector3[] BuildVoxelFaceQuad(
        Vector3 baseMin,
        Vector3 voxelSize,
        int axis,
        bool positiveSide)
    {
        Vector3 baseMax = baseMin + voxelSize;

        switch (axis)
        {
            case 0:
            {
                float planeX = positiveSide ? baseMax.x : baseMin.x;
                return new[]
                {
                    new Vector3(planeX, baseMin.y, baseMin.z),
                    new Vector3(planeX, baseMax.y, baseMin.z),
                    new Vector3(planeX, baseMax.y, baseMax.z),
                    new Vector3(planeX, baseMin.y, baseMax.z),
                };
            }

            case 1:
            {
                float planeY = positiveSide ? baseMax.y : baseMin.y;
                return new[]
                {
                    new Vector3(baseMin.x, planeY, baseMin.z),
                    new Vector3(baseMin.x, planeY, baseMax.z),
                    new Vector3(baseMax.x, planeY, baseMax.z),
                    new Vector3(baseMax.x, planeY, baseMin.z),
                };
            }

            default:
            {
                float planeZ = positiveSide ? baseMax.z : baseMin.z;
                return new[]
                {
                    new Vector3(baseMin.x, baseMin.y, planeZ),
                    new Vector3(baseMax.x, baseMin.y, planeZ),
                    new Vector3(baseMax.x, baseMax.y, planeZ),
                    new Vector3(baseMin.x, baseMax.y, planeZ),
                };
            }
        }
    }

    /// <summary>
    /// Gets the camera, builds face candidates, then triangle candidates, and keeps only the
    /// triangles the visibility mask marks. Without a camera, or when any stage produces nothing,
    /// the result is an empty list.
    /// </summary>
    private List<ShellTriangleCandidate> BuildVisibleShellTriangles(Vector3[] projectedVertices)
    {
        if (!TryGetShellCamera(out Camera shellCamera))
        {
            return new List<ShellTriangleCandidate>();
        }

        List<ShellFaceCandidate> rawFaceCandidates = BuildShellFaceCandidates(projectedVertices, shellCamera);
        if (rawFaceCandidates.Count == 0)
        {
            return new List<ShellTriangleCandidate>();
        }
        List<ShellTriangleCandidate> rawTriangles = BuildShellTriangleCandidates(rawFaceCandidates, projectedVertices, shellCamera);
        if (rawTriangles.Count == 0)
        {
            return rawTriangles;
        }

        // The mask is indexed in parallel with rawTriangles, so it must have at least as many
        // entries.
        bool[] visibleMask = ResolveVisibleShellTriangles(rawTriangles);
        List<ShellTriangleCandidate> visibleTriangles = new List<ShellTriangleCandidate>(rawTriangles.Count);
        for (int i = 0; i < rawTriangles.Count; i++)
        {
            if (visibleMask[i])
            {
                visibleTriangles.Add(rawTriangles[i]);
            }
        }

        return visibleTriangles;
    }

    /// <summary>
    /// Collects face candidates cell by cell, keeping one candidate per face key across all cells.
    /// Only when that yields nothing does it try every face polygon directly.
    /// </summary>
    private List<ShellFaceCandidate> BuildShellFaceCandidates(
        Vector3[] projectedVertices,
        Camera shellCamera)
    {
        List<ShellFaceCandidate> faceCandidates = new List<ShellFaceCandidate>(facePolygons.Count);
        // The camera position is converted into this object's local space before being passed to
        // the candidate builders.
        Vector3 localCameraPosition = transform.InverseTransformPoint(shellCamera.transform.position);

        if (modelCells.Count > 0)
        {
            HashSet<string> seenCandidateKeys = new HashSet<string>();
            for (int cellIndex = 0; cellIndex < modelCells.Count; cellIndex++)
            {
                Cell4D cell = modelCells[cellIndex];
                if (cell == null || cell.FaceIndices == null || cell.FaceIndices.Length == 0)
                {
                    continue;
                }

                List<ShellFaceCandidate> cellCandidates = BuildCellShellCandidates(
                    cell,
                    projectedVertices,
                    shellCamera,
                    localCameraPosition);

                for (int i = 0; i < cellCandidates.Count; i++)
                {
                    string candidateKey = BuildShellCandidateKey(cellCandidates[i].faceIndex, cellCandidates[i].polygon);
                    // A face shared by two cells produces the same key for both, so only the first
                    // cell's candidate is kept.
                    if (!seenCandidateKeys.Add(candidateKey))
                    {
                        continue;
                    }

                    faceCandidates.Add(cellCandidates[i]);
                }
            }
        }

        // Falling through to the per-face pass also happens when modelCells is empty or no cell
        // yields a candidate.
        if (faceCandidates.Count > 0)
        {
            return faceCandidates;
        }

        for (int faceIndex = 0; faceIndex < facePolygons.Count; faceIndex++)
        {
            if (TryCreateShellFaceCandidate(
                faceIndex,
                projectedVertices,
                shellCamera,
                localCameraPosition,
                out ShellFaceCandidate faceCandidate))
            {
                faceCandidates.Add(faceCandidate);
            }
        }

        return faceCandidates;
    }
}
