/*
 * Builds the line mesh that draws the shape's edges and colors it, and builds the face meshes for
 * the projected shape. A caller passes already projected 3D vertices. The edge rebuild can hide
 * edges by where their W coordinate falls after `currentRotation` is applied. It writes two mesh
 * vertices per kept edge, each colored by the effect selected in `batchedEdgeColorEffectMode`, and
 * uploads them as line topology. All effect colors are driven by the shared
 * `batchedEdgeRainbowPhase`, `batchedEdgeRainbowBaseHue` and `batchedEdgeRainbowAlpha` fields.
 * Face generation fills the shared `facePolygons` list, then builds either one combined mesh or
 * one child object per polygon, with UVs from a planar projection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Rotatable4DObject : MonoBehaviour, IRotatable4D
{
    /// <summary>
    /// Rebuilds `batchedEdgeMesh` in place from the current projection and clears it whenever
    /// nothing can be drawn. It counts the visible edges first so the vertex, color and index
    /// buffers can be reused between calls when the count is unchanged. The index buffer is the
    /// identity sequence 0..n-1, so each consecutive vertex pair forms one line segment.
    /// </summary>
    private void RebuildBatchedEdgeEffectMesh(Vector3[] projectedVertices)
    {
        if (batchedEdgeMesh == null)
            return;

        if (projectedVertices == null || projectedVertices.Length == 0 || edgePairs.Count == 0)
        {
            batchedEdgeMesh.Clear();
            return;
        }

        // W filtering only applies in a layer mode and when 4D vertices exist; otherwise every
        // edge passes and no bounds are computed.
        bool filterByW = edgeVisibilityMode != EdgeVisibilityMode.All && vertices != null && vertices.Length > 0;
        float minW = 0f;
        float maxW = 0f;

        if (filterByW)
            ResolveRotatedWBounds(out minW, out maxW);

        // The count uses the same layer filter as the write loop but not the index range check, so
        // it can exceed the number of edges actually written.
        int visibleCount = CountVisibleEdges(filterByW, minW, maxW);
        if (visibleCount <= 0)
        {
            batchedEdgeMesh.Clear();
            return;
        }

        int expectedVertexCount = visibleCount * 2;
        // The three buffers are reallocated together so they always share one length; only a
        // length change forces a new allocation.
        if (batchedEdgeExpandedVertices == null || batchedEdgeExpandedVertices.Length != expectedVertexCount ||
            batchedEdgeColorBuffer == null || batchedEdgeColorBuffer.Length != expectedVertexCount ||
            batchedEdgeExpandedIndices == null || batchedEdgeExpandedIndices.Length != expectedVertexCount)
        {
            batchedEdgeExpandedVertices = new Vector3[expectedVertexCount];
            batchedEdgeColorBuffer = new Color[expectedVertexCount];
            batchedEdgeExpandedIndices = new int[expectedVertexCount];

            for (int i = 0; i < expectedVertexCount; i++)
                batchedEdgeExpandedIndices[i] = i;
        }

        int validEdgeCount = 0;

        for (int i = 0; i < edgePairs.Count; i++)
        {
            // `i` is the index into `edgePairs`, not the visible slot, so effect colors stay tied
            // to an edge even as other edges appear or disappear.
            if (filterByW && !ShouldShowEdgeInCurrentMode(edgePairs[i], minW, maxW))
                continue;

            Vector2Int pair = edgePairs[i];

            // An edge whose endpoint lies outside the projected array is skipped, so it takes no
            // slot and `validEdgeCount` falls behind `visibleCount`.
            if (pair.x < 0 || pair.x >= projectedVertices.Length ||
                pair.y < 0 || pair.y >= projectedVertices.Length)
            {
                continue;
            }

            int dst = validEdgeCount * 2;

            batchedEdgeExpandedVertices[dst] = projectedVertices[pair.x];
            batchedEdgeExpandedVertices[dst + 1] = projectedVertices[pair.y];

            batchedEdgeColorBuffer[dst] = EvaluateBatchedEdgeEffectColor(i, pair.x, visibleCount, 0f);
            // The second endpoint gets a phase offset of 0.17, so the two ends of a line show
            // different points in the effect cycle and the color runs along the segment.
            batchedEdgeColorBuffer[dst + 1] = EvaluateBatchedEdgeEffectColor(i, pair.y, visibleCount, 0.17f);

            validEdgeCount++;
        }

        int actualVertexCount = validEdgeCount * 2;

        if (actualVertexCount <= 0)
        {
            batchedEdgeMesh.Clear();
            return;
        }

        // When some edges were skipped, the buffers are trimmed so the mesh holds no unwritten
        // trailing vertices. The index buffer is rebuilt rather than resized to keep it an exact
        // identity sequence.
        if (actualVertexCount != expectedVertexCount)
        {
            Array.Resize(ref batchedEdgeExpandedVertices, actualVertexCount);
            Array.Resize(ref batchedEdgeColorBuffer, actualVertexCount);

            batchedEdgeExpandedIndices = new int[actualVertexCount];

            for (int i = 0; i < actualVertexCount; i++)
                batchedEdgeExpandedIndices[i] = i;
        }

        // Clearing before assigning lets the new vertex count differ from the old one without a
        // mismatch against the old index buffer.
        batchedEdgeMesh.Clear();

        batchedEdgeMesh.vertices = batchedEdgeExpandedVertices;
        batchedEdgeMesh.colors = batchedEdgeColorBuffer;
        batchedEdgeMesh.SetIndices(batchedEdgeExpandedIndices, MeshTopology.Lines, 0);

        batchedEdgeMesh.RecalculateBounds();
    }

    private void RebuildBatchedEdgeRainbowMesh(Vector3[] projectedVertices)
    {
        RebuildBatchedEdgeEffectMesh(projectedVertices);
    }

    /// <summary>
    /// Without filtering this is just the edge count; with filtering each edge is tested with the
    /// same rule the rebuild loop uses.
    /// </summary>
    private int CountVisibleEdges(bool filterByW, float minW, float maxW)
    {
        if (!filterByW)
            return edgePairs.Count;

        int count = 0;

        for (int i = 0; i < edgePairs.Count; i++)
        {
            if (ShouldShowEdgeInCurrentMode(edgePairs[i], minW, maxW))
                count++;
        }

        return count;
    }

    /// <summary>
    /// Builds a cycle position `t` from the global phase, the endpoint's phase offset, the edge's
    /// position in the list and a hash of the 4D vertex. The selected effect is evaluated at `t`,
    /// then the effect's alpha is scaled by `batchedEdgeRainbowAlpha`.
    /// </summary>
    private Color EvaluateBatchedEdgeEffectColor(int edgeIndex, int vertexIndex, int visibleCount, float phaseOffset)
    {
        // Spreads edges across 68% of a cycle. With 32 edges, edge 31 gets 31/31 = 1 and a shift
        // of 0.68, and edge 0 gets none. The divisor uses the full edge list, not the visible
        // count.
        float edgeShift = visibleCount <= 1 ? 0f : (float)edgeIndex / Mathf.Max(1, edgePairs.Count - 1);

        float vertexShift = 0f;
        if (vertices != null && vertexIndex >= 0 && vertexIndex < vertices.Length)
        {
            Vector4 v = vertices[vertexIndex];
            // Folds the 4D position into [0,1) with fixed weights, so vertices at different
            // positions get different offsets. For example, (1,0,0,0) gives 0.173.
            vertexShift = Mathf.Repeat(v.x * 0.173f + v.y * 0.211f + v.z * 0.137f + v.w * 0.097f, 1f);
        }

        float t = Mathf.Repeat(batchedEdgeRainbowPhase + phaseOffset + edgeShift * 0.68f + vertexShift * 0.41f, 1f);
        float globalPhase = Mathf.Repeat(batchedEdgeRainbowPhase, 1f);
        float baseHue = batchedEdgeRainbowBaseHue;

        // Solid strobe takes only the global phase, so every edge flashes in unison. The per-edge
        // modes also receive `edgeIndex` to stagger their cycles. Unlisted modes fall back to a
        // plain hue rainbow.
        Color c = batchedEdgeColorEffectMode switch
        {
            EdgeColorEffectMode.SolidStrobe => EvaluateSolidStrobeEdgeColor(globalPhase, baseHue),
            EdgeColorEffectMode.PrismaticStrobe => EvaluatePrismaticStrobeEdgeColor(t, edgeIndex, baseHue),
            EdgeColorEffectMode.Electric => EvaluateElectricEdgeColor(t, edgeIndex, baseHue),
            EdgeColorEffectMode.Plasma => EvaluatePlasmaEdgeColor(t, baseHue),
            EdgeColorEffectMode.Fire => EvaluateFireEdgeColor(t),
            EdgeColorEffectMode.FlowDashes => EvaluateFlowDashEdgeColor(t, edgeIndex, baseHue),
            EdgeColorEffectMode.NeonTube => EvaluateNeonTubeEdgeColor(t, baseHue),
            EdgeColorEffectMode.EnergyBeam => EvaluateEnergyBeamEdgeColor(t, baseHue),
            EdgeColorEffectMode.LightningBranches => EvaluateLightningBranchEdgeColor(t, edgeIndex, baseHue),
            EdgeColorEffectMode.CometTrails => EvaluateCometTrailEdgeColor(t, baseHue),
            EdgeColorEffectMode.DottedChase => EvaluateDottedChaseEdgeColor(t, baseHue),
            EdgeColorEffectMode.CircuitPulse => EvaluateCircuitPulseEdgeColor(t, edgeIndex, baseHue),
            EdgeColorEffectMode.BraidedRope => EvaluateBraidedRopeEdgeColor(t, baseHue),
            EdgeColorEffectMode.GlassFiber => EvaluateGlassFiberEdgeColor(t, baseHue),
            EdgeColorEffectMode.EmberSparks => EvaluateEmberSparkEdgeColor(t, edgeIndex),
            EdgeColorEffectMode.SpectralFilament => EvaluateSpectralFilamentEdgeColor(t, edgeIndex, baseHue),
            _ => Color.HSVToRGB(Mathf.Repeat(batchedEdgeRainbowBaseHue + t, 1f), 0.96f, 1f)
        };

        c.a = Mathf.Clamp01(c.a * batchedEdgeRainbowAlpha);
        return c;
    }

    /// <summary>
    /// Quantizes hue into six steps and toggles between lit and dim. At t = 0.1, 0.48·6 = 2.88
    /// floors to step 2 (hue +1/3), and PingPong(1.2) = 0.8 is above 0.42, so the edge is lit but
    /// not whitened.
    /// </summary>
    private static Color EvaluateSolidStrobeEdgeColor(float t, float baseHue)
    {
        float hueStep = Mathf.Floor(Mathf.Repeat(t * 4.8f, 1f) * 6f) / 6f;
        float flash = Mathf.PingPong(t * 12f, 1f);
        bool lit = flash > 0.42f;
        // Brightness and alpha share the same lit/dim choice (1 or 0.30), so dim edges both darken
        // and fade.
        Color c = Color.HSVToRGB(Mathf.Repeat(baseHue + hueStep, 1f), 0.98f, lit ? 1f : 0.30f);

        if (flash > 0.84f)
            c = Color.Lerp(c, Color.white, 0.20f);

        c.a = lit ? 1f : 0.30f;
        return c;
    }

    /// <summary>
    /// Same as the solid strobe, but the edge index shifts both the hue step and the flash timing,
    /// so neighbouring edges strobe out of step.
    /// </summary>
    private static Color EvaluatePrismaticStrobeEdgeColor(float t, int edgeIndex, float baseHue)
    {
        float hueStep = Mathf.Floor(Mathf.Repeat(t * 4.8f + edgeIndex * 0.071f, 1f) * 6f) / 6f;
        float flash = Mathf.PingPong(t * 12f + edgeIndex * 0.19f, 1f);
        bool lit = flash > 0.42f;
        Color c = Color.HSVToRGB(Mathf.Repeat(baseHue + hueStep, 1f), 0.98f, lit ? 1f : 0.30f);

        if (flash > 0.84f)
            c = Color.Lerp(c, Color.white, 0.20f);

        c.a = lit ? 1f : 0.30f;
        return c;
    }

    private static Color EvaluateElectricEdgeColor(float t, int edgeIndex, float baseHue)
    {
        // Triangle wave per edge; above 0.86 the edge snaps to near-white, and below that it eases
        // from the warmer hue to the cooler one.
        float spark = Mathf.PingPong(t * 4.6f + edgeIndex * 0.173f, 1f);
        Color hot = Color.HSVToRGB(Mathf.Repeat(baseHue - 0.045f, 1f), 0.94f, 0.92f);
        Color cyan = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.055f, 1f), 0.68f, 1f);
        Color white = new Color(0.92f, 1f, 1f, 1f);

        return spark > 0.86f
            ? white
            : Color.Lerp(hot, cyan, Mathf.SmoothStep(0f, 1f, spark));
    }

    /// <summary>
    /// A sawtooth wave split into two halves: the first eases hot to cyan, the second cyan to the
    /// lightest hue. At wave = 1 it jumps back to hot.
    /// </summary>
    private static Color EvaluatePlasmaEdgeColor(float t, float baseHue)
    {
        Color hot = Color.HSVToRGB(Mathf.Repeat(baseHue, 1f), 0.92f, 0.96f);
        Color cyan = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.15f, 1f), 0.82f, 1f);
        Color white = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.30f, 1f), 0.64f, 1f);
        float wave = Mathf.Repeat(t * 1.7f, 1f);

        return wave < 0.5f
            ? Color.Lerp(hot, cyan, Mathf.SmoothStep(0f, 1f, wave * 2f))
            : Color.Lerp(cyan, white, Mathf.SmoothStep(0f, 1f, (wave - 0.5f) * 2f));
    }

    /// <summary>
    /// The fixed palette ignores the base hue. At wave = 0.275 the smoothstep input is 0.5, giving
    /// the midpoint between red and orange, and the split at 0.55 gives red-to-orange the larger
    /// share of the wave.
    /// </summary>
    private static Color EvaluateFireEdgeColor(float t)
    {
        Color red = new Color(0.95f, 0.08f, 0.00f, 1f);
        Color orange = new Color(1.0f, 0.42f, 0.00f, 1f);
        Color yellow = new Color(1.0f, 0.95f, 0.14f, 1f);
        float wave = Mathf.PingPong(t * 2.4f, 1f);

        return wave < 0.55f
            ? Color.Lerp(red, orange, Mathf.SmoothStep(0f, 1f, wave / 0.55f))
            : Color.Lerp(orange, yellow, Mathf.SmoothStep(0f, 1f, (wave - 0.55f) / 0.45f));
    }

    private static Color EvaluateFlowDashEdgeColor(float t, int edgeIndex, float baseHue)
    {
        // Within each dash cycle the first 38% is bright and opaque and the rest is dark at alpha
        // 0.14. The edge offset of 0.19 makes dashes appear to travel across edges.
        float dash = Mathf.Repeat(t * 5.5f + edgeIndex * 0.19f, 1f);
        Color hot = Color.HSVToRGB(Mathf.Repeat(baseHue - 0.04f, 1f), 0.82f, 0.42f);
        Color bright = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.03f, 1f), 0.32f, 1f);
        Color c = Color.Lerp(hot, bright, dash < 0.38f ? 1f : 0.16f);
        c.a = dash < 0.38f ? 1f : 0.14f;
        return c;
    }

    private static Color EvaluateNeonTubeEdgeColor(float t, float baseHue)
    {
        // One sine cycle per unit of `t` keeps glow between 0.44 and 1, so alpha never drops below
        // about 0.80 and the tube always reads as lit.
        float glow = 0.72f + 0.28f * Mathf.Sin(t * 6.28318f);
        Color color = Color.Lerp(Color.HSVToRGB(baseHue, 0.92f, 1f), Color.white, glow * 0.36f);
        color.a = Mathf.Lerp(0.64f, 1f, glow);
        return color;
    }

    private static Color EvaluateEnergyBeamEdgeColor(float t, float baseHue)
    {
        // A Gaussian bump over each cycle peaks at 1 mid-cycle. At the cycle ends it falls to
        // exp(-2.56) ≈ 0.077, so alpha stays near 0.38 between pulses.
        float pulse = Mathf.Exp(-Mathf.Pow((Mathf.Repeat(t * 2.6f, 1f) - 0.5f) * 3.2f, 2f));
        Color color = Color.Lerp(Color.HSVToRGB(baseHue, 0.94f, 1f), Color.HSVToRGB(Mathf.Repeat(baseHue + 0.07f, 1f), 0.20f, 1f), pulse);
        color.a = Mathf.Lerp(0.38f, 1f, pulse);
        return color;
    }

    private static Color EvaluateLightningBranchEdgeColor(float t, int edgeIndex, float baseHue)
    {
        float shimmer = Mathf.PingPong(t * 7.3f + edgeIndex * 0.271f, 1f);
        Color color = Color.Lerp(
            Color.HSVToRGB(Mathf.Repeat(baseHue - 0.035f, 1f), 0.86f, 0.96f),
            Color.HSVToRGB(Mathf.Repeat(baseHue + 0.08f, 1f), 0.34f, 1f),
            Mathf.SmoothStep(0f, 1f, shimmer));

        // Above 0.86 a strong white blend on top of the smoothstep gives a short flash at the top
        // of each shimmer.
        if (shimmer > 0.86f)
            color = Color.Lerp(color, Color.white, 0.68f);

        color.a = Mathf.Lerp(0.30f, 1f, shimmer);
        return color;
    }

    private static Color EvaluateCometTrailEdgeColor(float t, float baseHue)
    {
        // Brightness is 1 at the start of each cycle, fades to 0 by 82% of the cycle, and holds
        // there until the wrap restarts the head.
        float head = 1f - Mathf.SmoothStep(0f, 0.82f, Mathf.Repeat(t * 3.2f, 1f));
        Color color = Color.Lerp(Color.HSVToRGB(Mathf.Repeat(baseHue - 0.04f, 1f), 0.84f, 0.95f), Color.HSVToRGB(Mathf.Repeat(baseHue + 0.14f, 1f), 0.36f, 1f), head);
        color.a = Mathf.Lerp(0.18f, 1f, head);
        return color;
    }

    private static Color EvaluateDottedChaseEdgeColor(float t, float baseHue)
    {
        // The dot is on for the first 22% of each of eight sub-cycles per unit of `t`. Off dots
        // keep alpha 0.08 and only a 3% white blend.
        float dot = Mathf.Repeat(t * 8f, 1f) < 0.22f ? 1f : 0.08f;
        // Multiplying the color by 0.32 darkens it; the alpha it also scales is replaced just
        // below.
        Color color = Color.Lerp(Color.HSVToRGB(baseHue, 0.86f, 1f) * 0.32f, Color.white, dot * 0.42f);
        color.a = dot;
        return color;
    }

    private static Color EvaluateCircuitPulseEdgeColor(float t, int edgeIndex, float baseHue)
    {
        // Only the top 18% of the triangle wave (above 0.82) lights the segment, so edges sit dark
        // most of the time and pulse briefly, staggered by edge.
        float segment = Mathf.SmoothStep(0.82f, 1f, Mathf.PingPong((t + edgeIndex * 0.137f) * 2f, 1f));
        Color color = Color.Lerp(Color.HSVToRGB(baseHue, 0.70f, 0.28f), Color.HSVToRGB(Mathf.Repeat(baseHue + 0.04f, 1f), 0.88f, 1f), segment);
        color.a = Mathf.Lerp(0.32f, 1f, segment);
        return color;
    }

    private static Color EvaluateBraidedRopeEdgeColor(float t, float baseHue)
    {
        // 18.8495 is 6π, so the strand blend completes three sine cycles per unit of `t`. Alpha is
        // constant at 0.94.
        float strand = 0.5f + 0.5f * Mathf.Sin(t * 18.8495f);
        Color a = Color.HSVToRGB(Mathf.Repeat(baseHue + ShellVoxelPadding, 1f), 0.82f, 0.96f);
        Color b = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.22f, 1f), 0.68f, 0.92f);
        Color c = Color.Lerp(a, b, Mathf.SmoothStep(0f, 1f, strand));
        c.a = 0.94f;
        return c;
    }

    private static Color EvaluateGlassFiberEdgeColor(float t, float baseHue)
    {
        float shimmer = Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin(t * 11.7f));
        // Raising the shimmer to the power 3.2 narrows its peaks, so the glass tint holds longer
        // and flares toward white only briefly.
        shimmer = Mathf.Pow(shimmer, 3.2f);
        Color glass = Color.HSVToRGB(baseHue, 0.28f, 1f);
        Color c = Color.Lerp(glass, Color.white, shimmer);
        c.a = Mathf.Lerp(0.28f, 0.82f, shimmer);
        return c;
    }

    private static Color EvaluateEmberSparkEdgeColor(float t, int edgeIndex)
    {
        // The fixed palette ignores the base hue. Above 0.86 the spark turns gold; below it eases
        // from deep red to ember from 0.2 upward, and alpha follows the spark from 0.28 to 1.
        float spark = Mathf.PingPong(t * 4.4f + edgeIndex * 0.19f, 1f);
        Color ember = new Color(1f, 0.24f, 0.02f, 1f);
        Color deep = new Color(0.38f, 0.02f, 0f, 1f);
        Color gold = new Color(1f, 0.92f, 0.38f, 1f);
        Color c = spark > 0.86f ? gold : Color.Lerp(deep, ember, Mathf.SmoothStep(0.2f, 0.86f, spark));
        c.a = Mathf.Lerp(0.28f, 1f, spark);
        return c;
    }

    private static Color EvaluateSpectralFilamentEdgeColor(float t, int edgeIndex, float baseHue)
    {
        // Two sine waves at different rates and opposite edge offsets are raised to high powers to
        // make sharp spikes. Whichever is larger drives a whitening of up to 58%.
        float strobe = Mathf.Pow(Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin(t * 37f + edgeIndex * 0.29f)), 3.6f);
        float high = Mathf.Pow(Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin(t * 19f - edgeIndex * 0.17f)), 5.2f);
        // The hue itself also drifts with `t` and by 0.021 per edge, so the base color keeps
        // cycling under the spikes.
        Color hue = Color.HSVToRGB(Mathf.Repeat(baseHue + t * 0.82f + edgeIndex * 0.021f, 1f), 0.88f, 1f);
        Color white = Color.white;
        Color c = Color.Lerp(hue, white, Mathf.Max(strobe, high) * 0.58f);
        c.a = Mathf.Lerp(0.42f, 0.96f, Mathf.Max(strobe, high));
        return c;
    }

    /// <summary>
    /// Creates the vertex-color material on first use and caches it in
    /// `runtimeBatchedEdgeVertexColorMaterial`. Later calls return the cached instance until that
    /// field is cleared.
    /// </summary>
    private Material ResolveBatchedEdgeVertexColorMaterial()
    {
        if (runtimeBatchedEdgeVertexColorMaterial != null)
            return runtimeBatchedEdgeVertexColorMaterial;

        // Tries the dedicated vertex-color transparent shader first, then falls back through more
        // generic shaders until `Shader.Find` returns one.
        Shader shader = Shader.Find("Custom/4DShapeVertexColorTransparent");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        if (shader == null) shader = Shader.Find("Standard");

        runtimeBatchedEdgeVertexColorMaterial = new Material(shader);
        ApplyFaceMaterialTint(runtimeBatchedEdgeVertexColorMaterial, Color.white);
        ConfigureBatchedEdgeOverlayMaterial(runtimeBatchedEdgeVertexColorMaterial);
        return runtimeBatchedEdgeVertexColorMaterial;
    }

    /// <summary>
    /// Same caching pattern for the solid edge material, but the fallback chain starts at the
    /// generic sprite shader instead of the custom vertex-color one.
    /// </summary>
    private Material ResolveBatchedEdgeSolidMaterial()
    {
        if (runtimeBatchedEdgeSolidMaterial != null)
            return runtimeBatchedEdgeSolidMaterial;

        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        if (shader == null) shader = Shader.Find("Standard");

        runtimeBatchedEdgeSolidMaterial = new Material(shader);
        ApplyFaceMaterialTint(runtimeBatchedEdgeSolidMaterial, Color.white);
        ConfigureBatchedEdgeOverlayMaterial(runtimeBatchedEdgeSolidMaterial);
        return runtimeBatchedEdgeSolidMaterial;
    }

    /// <summary>
    /// Sets only the properties the chosen shader exposes, so any of the fallback shaders can be
    /// passed. It disables culling and depth writes, sets standard alpha blending, and marks URP's
    /// surface type as transparent.
    /// </summary>
    private static void ConfigureBatchedEdgeOverlayMaterial(Material material)
    {
        if (material == null)
            return;

        if (material.HasProperty("_Cull"))
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        if (material.HasProperty("_ZWrite"))
            material.SetInt("_ZWrite", 0);
        if (material.HasProperty("_SrcBlend"))
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (material.HasProperty("_DstBlend"))
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (material.HasProperty("_Surface"))
            material.SetFloat("_Surface", 1f);

        // Keywords switch the shader variant to alpha blending and turn off the alpha-test and
        // premultiplied variants, matching the blend factors set above.
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");

        // Draw after opaque faces so the moving 4D edges sit above the transparent silhouette.
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 80;
    }

    /// <summary>
    /// Returns the smallest and largest W among all vertices after `currentRotation` is applied.
    /// With no vertices both bounds are 0, which the visibility test treats as a flat range.
    /// </summary>
    private void ResolveRotatedWBounds(out float minW, out float maxW)
    {
        minW = float.PositiveInfinity;
        maxW = float.NegativeInfinity;

        if (vertices == null || vertices.Length == 0)
        {
            minW = 0f;
            maxW = 0f;
            return;
        }

        for (int i = 0; i < vertices.Length; i++)
        {
            float rotatedW = (currentRotation * vertices[i]).w;
            minW = Mathf.Min(minW, rotatedW);
            maxW = Mathf.Max(maxW, rotatedW);
        }
    }

    /// <summary>
    /// Keeps an edge by where the average rotated W of its endpoints falls in the current range.
    /// With minW = -1 and maxW = 1, the back layer keeps midpoints ≤ -0.3 and the front layer keeps
    /// ≥ 0.3, so edges in between are hidden in both modes.
    /// </summary>
    private bool ShouldShowEdgeInCurrentMode(Vector2Int pair, float minW, float maxW)
    {
        // Edges with bad indices, or with no 4D data, pass here; the rebuild loop then drops them
        // by its projected-index check.
        if (vertices == null || !IsValidProjectedVertexIndex(pair.x, vertices.Length) || !IsValidProjectedVertexIndex(pair.y, vertices.Length))
            return true;

        // A range of 0.0001 or less means the shape is flat in W, so no layer can be told apart
        // and everything is shown.
        if ((maxW - minW) <= 0.0001f)
            return true;

        float wA = (currentRotation * vertices[pair.x]).w;
        float wB = (currentRotation * vertices[pair.y]).w;
        float edgeMidW = (wA + wB) * 0.5f;

        switch (edgeVisibilityMode)
        {
            case EdgeVisibilityMode.BackLayerOnly:
                return edgeMidW <= Mathf.Lerp(minW, maxW, 0.35f);
            case EdgeVisibilityMode.FrontLayerOnly:
                return edgeMidW >= Mathf.Lerp(minW, maxW, 0.65f);
            default:
                return true;
        }
    }

    /// <summary>
    /// Replaces `facePolygons` with copies of the model's polygons that have at least three
    /// indices, then builds meshes. Returns true only when at least one polygon survived. The list
    /// is cleared even when the method later returns false.
    /// </summary>
    private bool TryGenerateModelFaces(ShapeModel4D model, Vector3[] projectedVertices)
    {
        if (!generateModelFaces || model == null || model.FaceCount <= 0)
            return false;

        facePolygons.Clear();
        for (int i = 0; i < model.FacePolygons.Count; i++)
        {
            int[] polygon = model.FacePolygons[i];
            if (polygon != null && polygon.Length >= 3)
                facePolygons.Add((int[])polygon.Clone());
        }

        if (facePolygons.Count == 0)
            return false;

        GenerateFaceMeshesFromPolygons(projectedVertices, "ModelFace");
        return true;
    }

    private void TryGenerateTesseractFaces(ShapeModel4D model, Vector3[] projectedVertices)
    {
        if (!generateTesseractFaces || model == null)
            return;

        // 16 vertices and 32 edges are the tesseract's counts; any other model is left without
        // generated faces.
        if (model.VertexCount != 16 || model.EdgeCount != 32)
            return;

        BuildTesseractFacePolygons();
        if (facePolygons.Count == 0)
            return;

        GenerateFaceMeshesFromPolygons(projectedVertices, "TesseractFace");
    }

    /// <summary>
    /// Chooses between one combined mesh and one child object per polygon. In the per-polygon path
    /// the faces are fan-triangulated, UV-mapped, colored and stored in five parallel lists.
    /// </summary>
    private void GenerateFaceMeshesFromPolygons(Vector3[] projectedVertices, string meshNamePrefix)
    {
        if (projectedVertices == null || projectedVertices.Length == 0 || facePolygons.Count == 0)
            return;

        if (ShouldUseCombinedFaceMesh())
        {
            GenerateCombinedFaceMeshFromPolygons(projectedVertices, meshNamePrefix);
            return;
        }

        for (int faceIndex = 0; faceIndex < facePolygons.Count; faceIndex++)
        {
            int[] polygon = facePolygons[faceIndex];
            if (polygon == null || polygon.Length < 3)
                continue;

            // Fan triangulation only uses the polygon's size, so it assumes the polygon's corners
            // are in order around a convex outline.
            int[] triangles = TriangulatePolygonFan(polygon.Length);
            if (triangles.Length < 3)
                continue;

            // The two-digit format pads the index, so face 7 is named Face_07.
            GameObject faceObject = new GameObject($"Face_{faceIndex:00}");
            faceObject.transform.SetParent(transform, false);
            faceObject.AddComponent<VisualOverrideExempt>().reason = "Psychedelic face coloring";
            MeshFilter meshFilter = faceObject.AddComponent<MeshFilter>();
            MeshRenderer meshRenderer = faceObject.AddComponent<MeshRenderer>();

            Mesh faceMesh = new Mesh
            {
                name = $"{meshNamePrefix}_{faceIndex:00}"
            };
            // Marks the mesh dynamic because its vertices and colors are expected to be rewritten
            // as the shape rotates.
            faceMesh.MarkDynamic();

            // Each face copies its own corner positions rather than sharing vertices, so normals
            // and colors stay flat per face.
            Vector3[] faceVertices = new Vector3[polygon.Length];
            for (int i = 0; i < polygon.Length; i++)
                faceVertices[i] = projectedVertices[polygon[i]];

            faceMesh.vertices = faceVertices;
            faceMesh.triangles = triangles;
            faceMesh.uv = BuildPanelUvs(faceVertices, 0, faceVertices.Length);
            Color[] colors = BuildFaceColorBuffer(faceIndex, polygon, 0f);
            faceMesh.colors = colors;
            faceMesh.RecalculateNormals();
            faceMesh.RecalculateBounds();
            meshFilter.sharedMesh = faceMesh;

            Material faceMaterial = CreateFaceMaterial(Color.white);
            meshRenderer.sharedMaterial = faceMaterial;

            if (generateFaceColliders)
            {
                // The collider shares the render mesh, so the two only stay in step if that mesh
                // is updated in place.
                MeshCollider meshCollider = faceObject.AddComponent<MeshCollider>();
                meshCollider.sharedMesh = faceMesh;
            }

            // The five lists are appended together, so one index names the same face in each.
            // Skipped polygons take no entry, so that index can differ from `faceIndex` and from
            // the object's name.
            faceObjects.Add(faceObject);
            faceMeshes.Add(faceMesh);
            faceVertexBuffers.Add(faceVertices);
            faceColorBuffers.Add(colors);
            runtimeFaceMaterials.Add(faceMaterial);
        }
    }

    /// <summary>
    /// Maps a polygon onto the unit square by projecting it onto its own plane. The U axis points
    /// from the centroid to the farthest corner, the normal comes from the first non-degenerate fan
    /// triangle, and V = normal × U. For the square (±1,±1,0) listed counter-clockwise from
    /// (-1,-1), the UVs are (1,0.5), (0.5,1), (0,0.5) and (0.5,0).
    /// </summary>
    private static Vector2[] BuildPanelUvs(IList<Vector3> vertices, int start, int count)
    {
        if (vertices == null || count <= 0)
            return Array.Empty<Vector2>();

        Vector2[] uv = new Vector2[count];
        // A single point has no extent, so it is placed at the center of UV space.
        if (count == 1)
        {
            uv[0] = new Vector2(0.5f, 0.5f);
            return uv;
        }

        Vector3 centroid = Vector3.zero;
        for (int i = 0; i < count; i++)
            centroid += vertices[start + i];

        centroid /= Mathf.Max(1, count);

        Vector3 bestEdge = Vector3.zero;
        float bestEdgeSqr = 0f;
        for (int i = 0; i < count; i++)
        {
            Vector3 edge = vertices[start + i] - centroid;
            float sqr = edge.sqrMagnitude;
            // The strict comparison keeps the first corner found among equally distant ones.
            if (sqr > bestEdgeSqr)
            {
                bestEdgeSqr = sqr;
                bestEdge = edge;
            }
        }

        if (bestEdge.sqrMagnitude < 1e-6f)
            bestEdge = Vector3.right;

        Vector3 axisU = bestEdge.normalized;
        Vector3 normal = Vector3.zero;
        for (int i = 1; i < count - 1; i++)
        {
            normal = Vector3.Cross(vertices[start + i] - vertices[start], vertices[start + i + 1] - vertices[start]);
            if (normal.sqrMagnitude > 1e-6f)
                break;
        }

        // If every fan triangle is degenerate (collinear corners), a normal is made from U and a
        // world axis instead, ending with forward as a last resort.
        if (normal.sqrMagnitude < 1e-6f)
            normal = Vector3.Cross(axisU, Vector3.up);
        if (normal.sqrMagnitude < 1e-6f)
            normal = Vector3.Cross(axisU, Vector3.forward);
        if (normal.sqrMagnitude < 1e-6f)
            normal = Vector3.forward;

        normal.Normalize();
        Vector3 axisV = Vector3.Cross(normal, axisU);
        if (axisV.sqrMagnitude < 1e-6f)
            axisV = Vector3.up;
        axisV.Normalize();

        float minU = float.PositiveInfinity;
        float minV = float.PositiveInfinity;
        float maxU = float.NegativeInfinity;
        float maxV = float.NegativeInfinity;

        Vector2[] projected = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            Vector3 point = vertices[start + i] - centroid;
            Vector2 projectedPoint = new Vector2(Vector3.Dot(point, axisU), Vector3.Dot(point, axisV));
            projected[i] = projectedPoint;
            minU = Mathf.Min(minU, projectedPoint.x);
            minV = Mathf.Min(minV, projectedPoint.y);
            maxU = Mathf.Max(maxU, projectedPoint.x);
            maxV = Mathf.Max(maxV, projectedPoint.y);
        }

        // The 0.0001 floor stops a division by zero when the points all project to one line or one
        // spot.
        float width = Mathf.Max(0.0001f, maxU - minU);
        float height = Mathf.Max(0.0001f, maxV - minV);
        for (int i = 0; i < count; i++)
            uv[i] = new Vector2((projected[i].x - minU) / width, (projected[i].y - minV) / height);

        return uv;
    }

    /// <summary>
    /// Combining requires `combineContinuousFaceMeshes`. Shapes with continuous surface coloring
    /// combine only in a smooth surface or smooth shell mode. Other shapes combine once the polygon
    /// count exceeds max(16, `maxSeparateFaceRenderers`); with that field at 8, the threshold is
    /// 16, so 17 polygons combine.
    /// </summary>
    private bool ShouldUseCombinedFaceMesh()
    {
        if (!combineContinuousFaceMeshes)
            return false;

        if (IsContinuousSurfaceColorShape(proceduralShape))
            return useSmoothContinuousSurface || useSmoothShellSurface;

        return facePolygons.Count > Mathf.Max(16, maxSeparateFaceRenderers);
    }
}
