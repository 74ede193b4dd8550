/*
 * Drives the per-frame look of shape roots. It fills edge-effect LineRenderers with nine-point
 * polylines, width curves and three-key gradients. It recolours line meshes and batched edges,
 * sizes and tints vertex markers, and sets colour, texture and visibility on face renderers.
 * Renderers are sorted by lowercase GameObject name: "vertex", "edge" or "line", and line meshes,
 * are treated apart from faces. Original vertex scales and material colours are cached by
 * transform or material the first time each is seen, so repeated calls scale from that stored
 * value. Surface textures are tried in order: a cleared texture, a procedural grid or filament
 * shader, then the texture library.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Lays the line straight along the edge, then strobes it. The hue moves in sixths of the
    /// wheel, and a triangle-wave gate switches it between lit and dim. Example: with t = 0.1,
    /// Repeat(0.26) * 6 = 1.56 floors to 1, so the hue step is 1/6. The gate is PingPong(0.78) =
    /// 0.78, which is on but not above 0.84, so mid equals near and the width is 1.18x. A null
    /// profile falls back to hue 0.58.
    /// </summary>
    private void ConfigureSolidStrobeEdgeLine(LineRenderer line, EdgeEffectSample sample, ShapeDialProfile profile, float speed, float widthBase, float alpha)
    {
        Vector3[] points = BuildStraightEdgeEffectPoints(sample);
        line.positionCount = points.Length;
        line.SetPositions(points);

        float cycleSpeed = ClampColorCycleSpeed(speed);
        float t = ResolveEffectTimeSeconds() * cycleSpeed;
        float baseHue = profile != null ? Mathf.Repeat(profile.edgeHue, 1f) : 0.58f;
        // Quantises a sawtooth into one of six steps, 0, 1/6 … 5/6, advancing 2.6 cycles per unit
        // of t, so colours jump instead of sliding.
        float colorStep = Mathf.Floor(Mathf.Repeat(t * 2.6f, 1f) * 6f) / 6f;
        // PingPong rises and falls between 0 and 1 every 2/7.8 units of t. Above 0.42 the line is
        // lit, and above 0.84 the centre key is also pushed 28% toward white.
        float gate = Mathf.PingPong(t * 7.8f, 1f);
        bool gateOn = gate > 0.42f;
        Color near = Color.HSVToRGB(Mathf.Repeat(baseHue + colorStep, 1f), 0.98f, gateOn ? 1f : 0.28f);
        Color mid = gate > 0.84f ? Color.Lerp(near, Color.white, 0.28f) : near;
        // Alpha is written after HSVToRGB and after mid was copied from near, because Color is a
        // struct. Both keys get their own strobe alpha scaled by the caller's alpha.
        near.a = gateOn ? 0.92f * alpha : 0.34f * alpha;
        mid.a = gateOn ? 1f * alpha : 0.42f * alpha;

        line.widthMultiplier = widthBase * (gateOn ? 1.18f : 0.72f);
        // Flat width along the whole line; only widthMultiplier strobes.
        line.widthCurve = BuildRuntimeWidthCurve(1f, 1f, 1f);
        line.colorGradient = BuildRuntimeGradient(near, mid, near);
    }

    /// <summary>
    /// Same strobe as the solid variant, but the seed and sampleIndex shift both the colour step
    /// and the gate, so neighbouring edges flash out of sync. The width tapers to 0.42 at both
    /// ends.
    /// </summary>
    private void ConfigurePrismaticStrobeEdgeLine(LineRenderer line, EdgeEffectSample sample, ShapeDialProfile profile, int sampleIndex, float speed, float widthBase, float alpha)
    {
        Vector3[] points = BuildStraightEdgeEffectPoints(sample);
        line.positionCount = points.Length;
        line.SetPositions(points);

        float cycleSpeed = ClampColorCycleSpeed(speed);
        float t = ResolveEffectTimeSeconds() * cycleSpeed;
        float baseHue = profile != null ? Mathf.Repeat(profile.edgeHue, 1f) : 0.58f;
        // Each index adds 0.071 before the sixfold scaling. For example, index 3 adds 0.213, a
        // shift of about 1.28 colour steps relative to index 0.
        float colorStep = Mathf.Floor(Mathf.Repeat(t * 2.6f + sample.seed + sampleIndex * 0.071f, 1f) * 6f) / 6f;
        float gate = Mathf.PingPong(t * 7.8f + sample.seed * 1.7f, 1f);
        bool gateOn = gate > 0.42f;
        Color near = Color.HSVToRGB(Mathf.Repeat(baseHue + colorStep, 1f), 0.98f, gateOn ? 1f : 0.28f);
        Color mid = gate > 0.84f ? Color.Lerp(near, Color.white, 0.28f) : near;
        near.a = gateOn ? 0.92f * alpha : 0.34f * alpha;
        mid.a = gateOn ? 1f * alpha : 0.42f * alpha;

        line.widthMultiplier = widthBase * (gateOn ? 1.18f : 0.72f);
        line.widthCurve = BuildRuntimeWidthCurve(0.42f, 1f, 0.42f);
        line.colorGradient = BuildRuntimeGradient(near, mid, near);
    }

    /// <summary>
    /// Builds a jagged arc: sharpCorners remaps the offsets and the frequency is 7.5. Width
    /// flickers between 0.55x and 1.35x the base via Perlin noise sampled at this edge's seed. The
    /// gradient fades from faint blue ends to an opaque white centre.
    /// </summary>
    private void ConfigureElectricEdgeArc(LineRenderer line, EdgeEffectSample sample, int sampleIndex, float speed, float widthBase, float alpha)
    {
        Vector3[] points = BuildOffsetEdgeEffectPoints(sample, sampleIndex, speed, 0.014f, 7.5f, true);
        line.positionCount = points.Length;
        line.SetPositions(points);
        // Reads Time.unscaledTime directly with the raw speed, not ResolveEffectTimeSeconds or the
        // clamped cycle speed the strobe methods use.
        line.widthMultiplier = widthBase * Mathf.Lerp(0.55f, 1.35f, Mathf.PerlinNoise(sample.seed, Time.unscaledTime * 8.7f * speed));
        line.widthCurve = BuildRuntimeWidthCurve(0.2f, 1f, 0.2f);
        line.colorGradient = BuildRuntimeGradient(
            new Color(0.08f, 0.72f, 1f, 0.14f * alpha),
            new Color(1f, 1f, 1f, 1f * alpha),
            new Color(0.1f, 0.48f, 1f, 0.22f * alpha)
        );
    }

    /// <summary>
    /// Smooth, low-frequency (2.2) displacement with sharpCorners off gives a ribbon rather than an
    /// arc. The width curve is asymmetric, 0.05 at the start and 0.18 at the end.
    /// </summary>
    private void ConfigurePlasmaEdgeRibbon(LineRenderer line, EdgeEffectSample sample, int sampleIndex, float speed, float widthBase, float alpha)
    {
        Vector3[] points = BuildOffsetEdgeEffectPoints(sample, sampleIndex, speed, 0.018f, 2.2f, false);
        line.positionCount = points.Length;
        line.SetPositions(points);
        line.widthMultiplier = widthBase * 1.5f;
        line.widthCurve = BuildRuntimeWidthCurve(0.05f, 1f, 0.18f);
        // Sine remapped from [-1, 1] to [0, 1]. It blends the centre colour between yellow and
        // magenta, offset per edge by its seed.
        float pulse = Mathf.Sin(Time.unscaledTime * 3.4f * speed + sample.seed) * 0.5f + 0.5f;
        line.colorGradient = BuildRuntimeGradient(
            new Color(1f, 0.18f, 0.02f, 0.18f * alpha),
            Color.Lerp(new Color(1f, 0.86f, 0.12f, 0.92f * alpha), new Color(0.92f, 0.08f, 1f, 0.82f * alpha), pulse),
            new Color(0.95f, 0.06f, 0.44f, 0.22f * alpha)
        );
    }

    /// <summary>
    /// Layer 0 is the wide, faint core at 2.8x width, and any other layer is the thin bright
    /// filament at 0.82x with a white centre. Calling it for both layers on separate renderers
    /// stacks a glow around a hot line.
    /// </summary>
    private void ConfigureEnergyBeamLine(LineRenderer line, EdgeEffectSample sample, int sampleIndex, int layer, float speed, float widthBase, float alpha)
    {
        Vector3[] points = BuildStraightEdgeEffectPoints(sample);
        line.positionCount = points.Length;
        line.SetPositions(points);
        bool core = layer == 0;
        line.widthMultiplier = widthBase * (core ? 2.8f : 0.82f);
        line.widthCurve = BuildRuntimeWidthCurve(core ? 0.32f : 0.55f, 1f, core ? 0.32f : 0.55f);
        // Repeat makes a sawtooth, so the core's centre alpha ramps from 0.22 to 0.54 and then
        // snaps back, once per 1/(0.62*speed) seconds.
        float pulse = Mathf.Repeat(Time.unscaledTime * 0.62f * speed + sample.seed, 1f);
        Color coreColor = core ? new Color(0.16f, 0.74f, 1f, Mathf.Lerp(0.22f, 0.54f, pulse) * alpha) : new Color(1f, 1f, 1f, 1f * alpha);
        line.colorGradient = BuildRuntimeGradient(
            core ? new Color(0.02f, 0.26f, 1f, 0.10f * alpha) : new Color(0.42f, 0.92f, 1f, 0.62f * alpha),
            coreColor,
            core ? new Color(0.08f, 0.95f, 1f, 0.12f * alpha) : new Color(0.2f, 0.62f, 1f, 0.68f * alpha)
        );
    }

    /// <summary>
    /// Returns nine evenly spaced points including both ends, with f = p/8: 0, 0.125 … 1. A
    /// zero-length edge yields nine identical points.
    /// </summary>
    private static Vector3[] BuildStraightEdgeEffectPoints(EdgeEffectSample sample)
    {
        const int pointCount = 9;
        Vector3[] points = new Vector3[pointCount];
        for (int p = 0; p < pointCount; p++)
        {
            float f = (float)p / (pointCount - 1);
            points[p] = Vector3.Lerp(sample.a, sample.b, f);
        }

        return points;
    }

    /// <summary>
    /// Starts from the same nine evenly spaced points but displaces the seven interior ones in the
    /// plane perpendicular to the edge. The endpoints stay on the vertices. Wave and wobble are
    /// sine and cosine terms at different frequencies and phases per seed, animated by unscaled
    /// time.
    /// </summary>
    private Vector3[] BuildOffsetEdgeEffectPoints(
        EdgeEffectSample sample,
        int sampleIndex,
        float speed,
        float amplitudeScale,
        float frequency,
        bool sharpCorners)
    {
        const int pointCount = 9;
        Vector3[] points = new Vector3[pointCount];
        Vector3 direction = sample.b - sample.a;
        // Flooring the length at BatchedLineThicknessTolerance avoids dividing by zero. For a
        // zero-length edge the direction stays the zero vector, and the basis falls back to fixed
        // axes.
        float edgeLength = Mathf.Max(BatchedLineThicknessTolerance, direction.magnitude);
        direction /= edgeLength;
        BuildPerpendicularBasis(direction, out Vector3 normal, out Vector3 binormal);
        // Amplitude grows with edge length but is clamped. With scale 0.014, a length of 2 gives
        // 0.028, while a length of 10 gives 0.14, which clamps to 0.08.
        float amplitude = Mathf.Clamp(edgeLength * amplitudeScale, 0.0020f, 0.0800f);
        // A speed floor of 0.1 keeps the displacement animating even when speed is zero or
        // negative.
        float timeOffset = Time.unscaledTime * Mathf.Max(0.1f, speed);
        for (int p = 0; p < pointCount; p++)
        {
            float f = (float)p / (pointCount - 1);
            Vector3 point = Vector3.Lerp(sample.a, sample.b, f);
            // The first and last points are left unmoved so the effect stays attached to its
            // vertices.
            if (p != 0 && p != pointCount - 1)
            {
                float wave = Mathf.Sin(f * Mathf.PI * frequency + sample.seed + timeOffset * 4.2f);
                float wobble = Mathf.Cos(f * Mathf.PI * (frequency * 0.71f) + sample.seed * 1.7f + timeOffset * 2.8f);
                if (sharpCorners)
                {
                    // Pushes magnitudes away from zero so the curve jumps across the axis instead
                    // of passing smoothly. For example, wave 0.1 becomes 0.1 * Lerp(0.35, 1, 0.1)
                    // magnitude, 0.415, and wobble is kept within [0.2, 0.75].
                    wave = Mathf.Sign(wave) * Mathf.Lerp(0.35f, 1f, Mathf.Abs(wave));
                    wobble = Mathf.Sign(wobble) * Mathf.Lerp(0.2f, 0.75f, Mathf.Abs(wobble));
                }

                // The binormal component is scaled by 0.55, so displacement is mostly along the
                // normal.
                point += (normal * wave + binormal * wobble * 0.55f) * amplitude;
            }

            points[p] = point;
        }

        return points;
    }

    /// <summary>
    /// Produces two unit axes perpendicular to the direction. When the direction is within about
    /// 28° of vertical (|dot| &gt; 0.88), world right replaces world up as the reference so the
    /// cross product does not shrink toward zero. If a cross product still degenerates, as with a
    /// zero direction, fixed world axes are used instead.
    /// </summary>
    private static void BuildPerpendicularBasis(Vector3 direction, out Vector3 normal, out Vector3 binormal)
    {
        Vector3 up = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.88f ? Vector3.right : Vector3.up;
        normal = Vector3.Cross(direction, up).normalized;
        if (normal.sqrMagnitude < 0.0001f)
        {
            normal = Vector3.forward;
        }

        binormal = Vector3.Cross(direction, normal).normalized;
        if (binormal.sqrMagnitude < 0.0001f)
        {
            binormal = Vector3.right;
        }
    }

    /// <summary>
    /// Three keys at 0, 0.5 and 1, each floored at MinVertexSizeMultiplier so no part of the line's
    /// width curve goes below that floor.
    /// </summary>
    private static AnimationCurve BuildRuntimeWidthCurve(float start, float middle, float end)
    {
        return new AnimationCurve(
            new Keyframe(0f, Mathf.Max(MinVertexSizeMultiplier, start)),
            new Keyframe(0.5f, Mathf.Max(MinVertexSizeMultiplier, middle)),
            new Keyframe(1f, Mathf.Max(MinVertexSizeMultiplier, end))
        );
    }

    /// <summary>
    /// Alpha keys are taken from each colour's own alpha, so callers encode opacity in Color.a
    /// rather than passing it separately.
    /// </summary>
    private static Gradient BuildRuntimeGradient(Color start, Color middle, Color end)
    {
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(start, 0f),
                new GradientColorKey(middle, 0.5f),
                new GradientColorKey(end, 1f)
            },
            new[]
            {
                new GradientAlphaKey(start.a, 0f),
                new GradientAlphaKey(middle.a, 0.5f),
                new GradientAlphaKey(end.a, 1f)
            }
        );
        return gradient;
    }

    /// <summary>
    /// Looks up the overlay state recorded for this root, destroys its objects, then removes the
    /// root's entry. Roots with no entry or a null state return without changes.
    /// </summary>
    private void DestroyRuntimeEdgeEffectOverlay(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        if (!edgeEffectOverlayStates.TryGetValue(root, out EdgeEffectOverlayState state) || state == null)
        {
            return;
        }

        DestroyRuntimeEdgeEffectOverlayState(state);
        edgeEffectOverlayStates.Remove(root);
    }

    /// <summary>
    /// The material and the container are destroyed independently, each only when present.
    /// </summary>
    private void DestroyRuntimeEdgeEffectOverlayState(EdgeEffectOverlayState state)
    {
        if (state == null)
        {
            return;
        }

        if (state.material != null)
        {
            DestroyRuntimeObject(state.material);
        }

        if (state.container != null)
        {
            DestroyRuntimeObject(state.container);
        }
    }

    /// <summary>
    /// Walks from the given transform up through its parents. It returns true if any of them,
    /// itself included, carries the overlay name, so callers can recognise objects inside a
    /// generated overlay.
    /// </summary>
    private static bool IsRuntimeEdgeEffectOverlayTransform(Transform transform)
    {
        while (transform != null)
        {
            if (transform.name == RuntimeEdgeEffectOverlayName)
            {
                return true;
            }

            transform = transform.parent;
        }

        return false;
    }

    /// <summary>
    /// Writes one effect colour per vertex. Each colour is evaluated at a phase mixing the
    /// renderer's position among its siblings (weight 0.19), the vertex's position along the mesh
    /// (0.83) and a time rotation. Example: renderer 1 of 3 gives 0.5 * 0.19 = 0.095, and vertex 5
    /// of 11 gives 0.5 * 0.83 = 0.415, so the phase is 0.51 plus rotation.
    /// </summary>
    private void ApplyEffectEdgeColorsToLineMesh(
        Mesh mesh,
        ShapeDialProfile profile,
        EdgeColorEffectMode effectMode,
        int rendererIndex,
        int rendererCount,
        float effectSpeed)
    {
        if (mesh == null)
        {
            return;
        }

        int vertexCount = mesh.vertexCount;
        if (vertexCount <= 0)
        {
            return;
        }

        // The mesh's existing colour array is reused when its length matches; otherwise a fresh
        // one is allocated so the assignment's length equals vertexCount.
        Color[] colors = mesh.colors;
        if (colors == null || colors.Length != vertexCount)
        {
            colors = new Color[vertexCount];
        }

        float cycleSpeed = ClampColorCycleSpeed(effectSpeed);
        float rendererProgress = rendererCount <= 1 ? 0f : rendererIndex / (float)Mathf.Max(1, rendererCount - 1);
        float rotation = ResolveEffectTimeSeconds() * 0.16f * cycleSpeed;
        float opacity = Mathf.Clamp01(profile != null ? profile.ambientOpacity : 1f);
        for (int vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
        {
            float vertexProgress = vertexCount <= 1 ? 0f : vertexIndex / (float)Mathf.Max(1, vertexCount - 1);
            colors[vertexIndex] = EvaluateEdgeEffectColor(profile, effectMode, rendererIndex, rendererCount, rendererProgress * 0.19f + vertexProgress * 0.83f + rotation, effectSpeed);
            // Alpha is multiplied by the profile's ambient opacity clamped to [0, 1], which is 1
            // when there is no profile.
            colors[vertexIndex].a = Mathf.Clamp01(colors[vertexIndex].a * opacity);
        }

        mesh.colors = colors;
    }

    /// <summary>
    /// Resets every vertex colour of the mesh to white. Null or empty meshes are left untouched.
    /// </summary>
    private static void ApplySolidEdgeColorsToLineMesh(Mesh mesh)
    {
        if (mesh == null)
        {
            return;
        }

        int vertexCount = mesh.vertexCount;
        if (vertexCount <= 0)
        {
            return;
        }

        Color[] colors = mesh.colors;
        if (colors == null || colors.Length != vertexCount)
        {
            colors = new Color[vertexCount];
        }

        for (int vertexIndex = 0; vertexIndex < colors.Length; vertexIndex++)
        {
            colors[vertexIndex] = Color.white;
        }

        mesh.colors = colors;
    }

    /// <summary>
    /// Pushes edge colours to every Rotatable4DObject under the root, including inactive ones.
    /// RainbowEdges uses the rainbow setter; any other mode uses the generic setter, passed as Off
    /// when UsesPerEdgeVertexColors rejects the mode.
    /// </summary>
    private void ApplyBatchedEdgeRainbowColorsToRoot(GameObject root, ShapeDialProfile profile, EdgeColorEffectMode effectMode)
    {
        if (root == null || profile == null)
        {
            return;
        }

        bool effectsEnabled = UsesPerEdgeVertexColors(effectMode);
        float cycleSpeed = ResolveColorCycleSpeedForRoot(root, profile);
        float baseHue = Mathf.Repeat(profile.edgeHue, 1f);
        float rotation = ResolveEffectTimeSeconds() * 0.16f * cycleSpeed;
        float opacity = Mathf.Clamp01(profile.ambientOpacity);
        Rotatable4DObject[] rotatables = root.GetComponentsInChildren<Rotatable4DObject>(true);
        for (int i = 0; i < rotatables.Length; i++)
        {
            Rotatable4DObject rotatable = rotatables[i];
            if (rotatable == null)
            {
                continue;
            }

            if (effectMode == EdgeColorEffectMode.RainbowEdges)
            {
                rotatable.SetBatchedEdgeRainbowColors(effectsEnabled, baseHue, rotation, opacity);
            }
            else
            {
                rotatable.SetBatchedEdgeEffectColors(
                    effectsEnabled ? effectMode : EdgeColorEffectMode.Off,
                    baseHue,
                    rotation,
                    opacity);
            }
        }
    }

    /// <summary>
    /// Tints and sizes every renderer whose name contains "vertex". A first pass counts them so the
    /// second pass can give each an index out of that total for colour spreading. Each gets a
    /// scaled transform, a material setup, a property block and a trail.
    /// </summary>
    private void ApplyVertexColorToRoot(GameObject root, ShapeDialProfile profile)
    {
        if (root == null || profile == null)
        {
            return;
        }

        float runtimeScale = ResolveUniformRuntimeScale(root.transform.localScale, 1f);
        // Scales above 1 are inverted so markers do not grow with the root. For example, a runtime
        // scale of 2 halves the vertex size. Scales at or below 1 leave the size as is.
        float runtimeInverse = runtimeScale > 1f ? 1f / runtimeScale : 1f;
        float vertexSize = Mathf.Max(MinVertexSizeMultiplier, profile.vertexSizeMultiplier) * runtimeInverse;
        VertexEffectMode effectMode = ResolveVertexEffectMode(profile);
        MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        int vertexCount = 0;
        for (int i = 0; i < renderers.Length; i++)
        {
            MeshRenderer renderer = renderers[i];
            if (renderer == null)
            {
                continue;
            }

            string name = renderer.gameObject.name.ToLowerInvariant();
            if (!name.Contains("vertex"))
            {
                continue;
            }

            vertexCount++;
        }

        int vertexIndex = 0;
        for (int i = 0; i < renderers.Length; i++)
        {
            MeshRenderer renderer = renderers[i];
            if (renderer == null)
            {
                continue;
            }

            string name = renderer.gameObject.name.ToLowerInvariant();
            if (!name.Contains("vertex"))
            {
                continue;
            }

            Color color = EvaluateVertexEffectColor(profile, effectMode, vertexIndex, Mathf.Max(1, vertexCount), out float pulse);
            Transform rendererTransform = ResolveVertexTransform(renderer.transform, root.transform);
            if (rendererTransform != null)
            {
                // The first scale seen for a transform is stored and reused, so repeated calls
                // multiply from that base instead of compounding.
                if (!baseVertexScales.ContainsKey(rendererTransform))
                {
                    baseVertexScales[rendererTransform] = rendererTransform.localScale;
                }

                // The pulse returned by EvaluateVertexEffectColor multiplies the size, so pulsing
                // effects animate marker scale as well as colour.
                rendererTransform.localScale = baseVertexScales[rendererTransform] * (vertexSize * pulse);
            }

            // Transparent setup is requested when the colour is not fully opaque or any vertex
            // effect is active.
            ConfigureVertexVisualMaterial(renderer.sharedMaterial, color.a < 0.999f || effectMode != VertexEffectMode.Off);
            // The current block is read first so other per-renderer overrides survive. Both
            // _BaseColor and _Color are set so the tint reaches shaders using either name.
            renderer.GetPropertyBlock(block);
            block.SetColor("_BaseColor", color);
            block.SetColor("_Color", color);
            block.SetColor("_EmissionColor", color * ResolveVertexEmissionMultiplier(effectMode));
            renderer.SetPropertyBlock(block);
            ConfigureVertexTrailRenderer(renderer, color, effectMode, vertexSize, profile.vertexTrailLifetimeSeconds, ResolveColorCycleSpeedForRoot(root, profile));
            vertexIndex++;
        }
    }

    /// <summary>
    /// Recolours and retextures face renderers under the root, skipping vertex, edge and line
    /// objects by name and any mesh IsLineMesh accepts. The edits go to sharedMaterials, so every
    /// renderer sharing a material sees the change.
    /// </summary>
    private void ApplySurfaceOpacityToRoot(GameObject root, ShapeDialProfile profile)
    {
        if (root == null)
        {
            return;
        }

        MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            MeshRenderer renderer = renderers[i];
            if (renderer == null)
            {
                continue;
            }

            MeshFilter rendererFilter = renderer.GetComponent<MeshFilter>();
            Mesh renderedMesh = rendererFilter != null ? rendererFilter.sharedMesh : null;
            string name = renderer.gameObject.name.ToLowerInvariant();
            bool isVertex = name.Contains("vertex");
            bool isEdge = name.Contains("edge") || name.Contains("line");
            bool isLineMesh = IsLineMesh(renderedMesh);
            if (isVertex || isEdge || isLineMesh)
            {
                continue;
            }

            // Grid and filament textures are flagged to EnsureSurfaceTextureUvs for the face mesh
            // before any material is touched.
            bool usesGridTexture = profile != null && (IsProceduralGridSurfaceTexture(profile.surfaceTextureId) || IsSpectralFilamentSurfaceTexture(profile.surfaceTextureId));
            EnsureSurfaceTextureUvs(renderedMesh, usesGridTexture);

            Material[] materials = renderer.sharedMaterials;
            if (materials == null)
            {
                continue;
            }

            for (int m = 0; m < materials.Length; m++)
            {
                Material material = materials[m];
                if (material == null)
                {
                    continue;
                }

                // Records each material's colour the first time it is seen, from _BaseColor,
                // _Color or white, whichever the shader has first.
                if (!baseSurfaceMaterialColors.ContainsKey(material))
                {
                    Color sourceColor =
                        material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") :
                        material.HasProperty("_Color") ? material.color :
                        Color.white;
                    baseSurfaceMaterialColors[material] = sourceColor;
                }

                // Every material receives the same face colour, then transparency setup matching
                // its alpha, then the profile's surface texture.
                Color adjusted = EvaluateFaceColor(profile);
                adjusted.a = Mathf.Clamp01(adjusted.a);
                ApplyMaterialColor(material, adjusted);
                ConfigureSurfaceMaterial(material, adjusted.a < 0.999f);
                ApplySurfaceTextureToMaterial(material, profile, adjusted);
            }
        }
    }

    /// <summary>
    /// A lighter pass that only recolours face materials, computing the face colour once for all of
    /// them. Transparency setup runs only when alpha is below 0.999, so a material already switched
    /// to transparent is left that way here when alpha returns to 1.
    /// </summary>
    private void ApplySurfaceColorOnlyToRoot(GameObject root, ShapeDialProfile profile)
    {
        if (root == null)
        {
            return;
        }

        MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
        Color adjusted = EvaluateFaceColor(profile);
        adjusted.a = Mathf.Clamp01(adjusted.a);
        bool wantsTransparency = adjusted.a < 0.999f;
        for (int i = 0; i < renderers.Length; i++)
        {
            MeshRenderer renderer = renderers[i];
            if (renderer == null)
            {
                continue;
            }

            MeshFilter rendererFilter = renderer.GetComponent<MeshFilter>();
            Mesh renderedMesh = rendererFilter != null ? rendererFilter.sharedMesh : null;
            string name = renderer.gameObject.name.ToLowerInvariant();
            bool isVertex = name.Contains("vertex");
            bool isEdge = name.Contains("edge") || name.Contains("line");
            bool isLineMesh = IsLineMesh(renderedMesh);
            if (isVertex || isEdge || isLineMesh)
            {
                continue;
            }

            Material[] materials = renderer.sharedMaterials;
            if (materials == null)
            {
                continue;
            }

            for (int m = 0; m < materials.Length; m++)
            {
                Material material = materials[m];
                if (material == null)
                {
                    continue;
                }

                ApplyMaterialColor(material, adjusted);
                if (wantsTransparency)
                {
                    ConfigureSurfaceMaterial(material, wantsTransparency);
                }
            }
        }
    }

    /// <summary>
    /// Only toggles renderer.enabled on face renderers. Vertex objects are detected with
    /// IsVertexVisualObject rather than the name test used elsewhere.
    /// </summary>
    private void ApplyFaceVisibilityOnlyToRoot(GameObject root, ShapeDialProfile profile)
    {
        if (root == null)
        {
            return;
        }

        // Faces show only when the shape itself should be visible and faces are enabled, by the
        // profile or, with no profile, by this manager's facesVisible field.
        bool shouldShow = ShouldShapeBeVisible(root, profile) && (profile != null ? profile.facesVisible : facesVisible);
        MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            MeshRenderer renderer = renderers[i];
            if (renderer == null)
            {
                continue;
            }

            MeshFilter rendererFilter = renderer.GetComponent<MeshFilter>();
            Mesh renderedMesh = rendererFilter != null ? rendererFilter.sharedMesh : null;
            string name = renderer.gameObject.name.ToLowerInvariant();
            bool isVertex = IsVertexVisualObject(renderer.gameObject, root);
            bool isEdge = name.Contains("edge") || name.Contains("line");
            bool isLineMesh = IsLineMesh(renderedMesh);
            if (isVertex || isEdge || isLineMesh)
            {
                continue;
            }

            renderer.enabled = shouldShow;
        }
    }

    /// <summary>
    /// Resolves the surface look in order. An empty id clears any texture and restores a default
    /// shader. Grid ids try the neon grid shader, and the filament id tries the filament shader.
    /// Everything else, including a grid or filament id whose shader is not found, goes to the
    /// texture library, with a plain colour as the final fallback.
    /// </summary>
    private void ApplySurfaceTextureToMaterial(Material material, ShapeDialProfile profile, Color adjustedColor)
    {
        if (material == null)
        {
            return;
        }

        string textureId = profile != null ? profile.surfaceTextureId : string.Empty;
        if (string.IsNullOrWhiteSpace(textureId))
        {
            RestoreDefaultSurfaceShaderIfNeeded(material, adjustedColor);
            SurfaceTextureLibrary.ClearMaterialTexture(material);
            ApplyMaterialColor(material, adjustedColor);
            return;
        }

        if (IsProceduralGridSurfaceTexture(textureId) &&
            TryApplyProceduralNeonGridMaterial(material, adjustedColor, IsSpectrumGridSurfaceTexture(textureId)))
        {
            return;
        }

        if (IsSpectralFilamentSurfaceTexture(textureId) &&
            TryApplySpectralFilamentMaterial(material, adjustedColor))
        {
            return;
        }

        // Switching back from a procedural shader first keeps the library's texture from being
        // applied to a grid or filament material.
        RestoreDefaultSurfaceShaderIfNeeded(material, adjustedColor);
        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        if (library == null || !library.ApplyToMaterial(material, textureId, adjustedColor))
        {
            ApplyMaterialColor(material, adjustedColor);
        }
    }

    /// <summary>
    /// Id tests compare case-insensitively with the known constants; a null id matches none of
    /// them.
    /// </summary>
    private static bool IsNeonGridSurfaceTexture(string textureId)
    {
        return string.Equals(textureId, NeonGridSurfaceTextureId, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSpectrumGridSurfaceTexture(string textureId)
    {
        return string.Equals(textureId, SpectrumGridSurfaceTextureId, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsProceduralGridSurfaceTexture(string textureId)
    {
        return IsNeonGridSurfaceTexture(textureId) || IsSpectrumGridSurfaceTexture(textureId);
    }

    private static bool IsSpectralFilamentSurfaceTexture(string textureId)
    {
        return string.Equals(textureId, SpectralFilamentSurfaceTextureId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false without touching the material when the shader cannot be found, so the caller
    /// falls through to the next option. Otherwise it sets fixed grid colours and parameters, alpha
    /// blending, no depth write, no culling and the transparent queue. Spectrum mode is a 0/1 float
    /// with a slightly faster hue speed.
    /// </summary>
    private static bool TryApplyProceduralNeonGridMaterial(Material material, Color surfaceColor, bool spectrumMode)
    {
        if (material == null)
        {
            return false;
        }

        Shader shader = Shader.Find(ProceduralNeonGridShaderName);
        if (shader == null)
        {
            return false;
        }

        material.shader = shader;
        SetMaterialPropertyColor(material, "_Color", Color.white);
        SetMaterialPropertyColor(material, "_FillColor", new Color(0.08f, 0.12f, 0.18f, 0.14f));
        SetMaterialPropertyColor(material, "_LineColorA", new Color(0f, 0.78f, 0.95f, 0.54f));
        SetMaterialPropertyColor(material, "_LineColorB", new Color(0.95f, 0.25f, 0.70f, 0.54f));
        SetMaterialPropertyColor(material, "_LineColorC", new Color(0.90f, 0.64f, 0.16f, 0.50f));
        SetMaterialPropertyFloat(material, "_GridScale", 4.5f);
        SetMaterialPropertyFloat(material, "_GridThickness", 0.018f);
        SetMaterialPropertyFloat(material, "_GridSoftness", 0.003f);
        SetMaterialPropertyFloat(material, "_GridScroll", 0.012f);
        SetMaterialPropertyFloat(material, "_LineBoost", 0.95f);
        SetMaterialPropertyFloat(material, "_SpectrumMode", spectrumMode ? 1f : 0f);
        SetMaterialPropertyFloat(material, "_HueSpeed", spectrumMode ? 0.055f : 0.045f);
        // Each property is written only if the shader declares it, through
        // SetMaterialPropertyFloat.
        SetMaterialPropertyFloat(material, "_ZWrite", 0f);
        SetMaterialPropertyFloat(material, "_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        SetMaterialPropertyFloat(material, "_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        SetMaterialPropertyFloat(material, "_Cull", (float)UnityEngine.Rendering.CullMode.Off);
        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        return true;
    }

    /// <summary>
    /// Swaps to the filament shader and derives three alpha levels from the surface alpha. Example:
    /// a = 0.5 gives 0.5, fill 0.39 and filament 0.78; a = 1 clamps to 0.72, fill 0.56 and filament
    /// 0.96. An alpha at or below MinVertexSizeMultiplier falls back to 0.42.
    /// </summary>
    private static bool TryApplySpectralFilamentMaterial(Material material, Color surfaceColor)
    {
        if (material == null)
        {
            return false;
        }

        Shader shader = Shader.Find(SpectralFilamentShaderName);
        if (shader == null)
        {
            return false;
        }

        float alpha = Mathf.Clamp(surfaceColor.a <= MinVertexSizeMultiplier ? 0.42f : surfaceColor.a, 0.22f, 0.72f);
        material.shader = shader;
        SetMaterialPropertyColor(material, "_Color", new Color(1f, 1f, 1f, alpha));
        SetMaterialPropertyFloat(material, "_FillAlpha", Mathf.Clamp(alpha * 0.78f, 0.22f, 0.56f));
        SetMaterialPropertyFloat(material, "_FilamentAlpha", Mathf.Clamp(alpha + 0.28f, 0.62f, 0.96f));
        SetMaterialPropertyFloat(material, "_FilamentScale", 0.94f);
        SetMaterialPropertyFloat(material, "_FilamentThickness", 0.028f);
        SetMaterialPropertyFloat(material, "_FilamentSoftness", 0.018f);
        SetMaterialPropertyFloat(material, "_MotionSpeed", 0.052f);
        SetMaterialPropertyFloat(material, "_WhiteBoost", 0.72f);
        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        return true;
    }

    /// <summary>
    /// Acts only when the material currently uses one of the two procedural shaders, matched by
    /// exact name. It then takes whatever FindRuntimeShader returns for the listed names and
    /// reapplies colour and transparency to it.
    /// </summary>
    private static void RestoreDefaultSurfaceShaderIfNeeded(Material material, Color color)
    {
        if (material == null || material.shader == null ||
            (!string.Equals(material.shader.name, ProceduralNeonGridShaderName, StringComparison.Ordinal) &&
             !string.Equals(material.shader.name, SpectralFilamentShaderName, StringComparison.Ordinal)))
        {
            return;
        }

        material.shader = FindRuntimeShader(new string[]
        {
            "Universal Render Pipeline/Unlit",
            "Universal Render Pipeline/Lit",
            "Standard",
            "Sprites/Default",
            "Unlit/Color"
        });
        ApplyMaterialColor(material, color);
        ConfigureSurfaceMaterial(material, color.a < 0.999f);
    }

    /// <summary>
    /// The HasProperty guard lets the same calls run against shaders that lack some of these
    /// properties.
    /// </summary>
    private static void SetMaterialPropertyColor(Material material, string propertyName, Color color)
    {
        if (material != null && material.HasProperty(propertyName))
        {
            material.SetColor(propertyName, color);
        }
    }

    private static void SetMaterialPropertyFloat(Material material, string propertyName, float value)
    {
        if (material != null && material.HasProperty(propertyName))
        {
            material.SetFloat(propertyName, value);
        }
    }

}
