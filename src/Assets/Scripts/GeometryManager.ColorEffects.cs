/*
 * Drives the color effects for the primary shape and for every non-null wrapper in shapeWrappers,
 * and keeps the face color lists on each ShapeDialProfile consistent. Edge refreshes are
 * rate-limited through nextEdgeColorEffectRefreshAt, while vertex refreshes run on every call.
 * Per-vertex colors start from a profile base color, and the vertex effect mode then animates that
 * color and a scale factor. Trail modes add, reconfigure or disable a TrailRenderer beside each
 * vertex renderer. The face ramp and palette helpers run an Ensure step before any read, so that
 * list lengths, stop counts and active indices agree and every stored color is clamped. The first
 * five ramp entries are mirrored into the legacy faceRampColor0..4 fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Recolors edges only for profiles with edgePsychedelicModeEnabled. One throttle covers the
    /// whole pass, so the primary shape and all wrappers refresh together or not at all.
    /// </summary>
    private void UpdateEdgePsychedelicAnimation()
    {
        float refreshInterval = Mathf.Max(0f, edgeColorEffectRefreshIntervalSeconds);
        float effectTime = ResolveEffectTimeSeconds();
        // A refresh interval of zero or less turns throttling off, and every call refreshes.
        // Otherwise the method returns until the effect time reaches the scheduled time. For
        // example, with an interval of 0.1 and a schedule of 2.1, a call at 2.03 does nothing.
        if (refreshInterval > 0f && effectTime < nextEdgeColorEffectRefreshAt)
        {
            return;
        }

        // The next refresh is scheduled from the current effect time rather than from the previous
        // schedule, so a late call does not cause several refreshes in a row to catch up.
        nextEdgeColorEffectRefreshAt = effectTime + refreshInterval;

        if (IsPrimaryShapeLoaded())
        {
            ShapeDialProfile profile = ResolveShapeDialProfile(primaryRotatable.gameObject, primaryShapeType, null);
            if (profile != null && profile.edgePsychedelicModeEnabled)
            {
                ApplyEdgeColorToRoot(primaryRotatable.gameObject, profile);
            }
        }

        // Null wrapper entries are skipped instead of being removed, so the list keeps its
        // indices.
        for (int index = 0; index < shapeWrappers.Count; index++)
        {
            GameObject wrapper = shapeWrappers[index];
            if (wrapper == null)
            {
                continue;
            }

            Shape4D.Shape4DType wrapperShapeType = ResolveShapeTypeForWrapper(wrapper);
            ShapeDialProfile profile = ResolveShapeDialProfile(wrapper, wrapperShapeType, null);
            if (profile == null || !profile.edgePsychedelicModeEnabled)
            {
                continue;
            }

            ApplyEdgeColorToRoot(wrapper, profile);
        }
    }

    /// <summary>
    /// Unlike the edge pass, this pass has no throttle, so vertex colors are applied on every call
    /// for each profile whose resolved mode is not Off.
    /// </summary>
    private void UpdateVertexEffectsAnimation()
    {
        if (IsPrimaryShapeLoaded())
        {
            ShapeDialProfile profile = ResolveShapeDialProfile(primaryRotatable.gameObject, primaryShapeType, null);
            if (profile != null && ResolveVertexEffectMode(profile) != VertexEffectMode.Off)
            {
                ApplyVertexColorToRoot(primaryRotatable.gameObject, profile);
            }
        }

        for (int index = 0; index < shapeWrappers.Count; index++)
        {
            GameObject wrapper = shapeWrappers[index];
            if (wrapper == null)
            {
                continue;
            }

            Shape4D.Shape4DType wrapperShapeType = ResolveShapeTypeForWrapper(wrapper);
            ShapeDialProfile profile = ResolveShapeDialProfile(wrapper, wrapperShapeType, null);
            if (profile == null || ResolveVertexEffectMode(profile) == VertexEffectMode.Off)
            {
                continue;
            }

            ApplyVertexColorToRoot(wrapper, profile);
        }
    }

    /// <summary>
    /// Builds the base vertex color from the profile's hue, grayscale, value and alpha dials. A
    /// null profile gets a fixed fallback color.
    /// </summary>
    private static Color EvaluateVertexColor(ShapeDialProfile profile)
    {
        if (profile == null)
        {
            return new Color(1f, 0.76f, 0.24f, 1f);
        }

        // Mathf.Repeat wraps the hue into 0..1, so a hue of 1.25 is read as 0.25.
        float hue = Mathf.Repeat(profile.vertexHue, 1f);
        float grayscale = Mathf.Clamp01(profile.vertexGrayscale);
        Color chromatic = Color.HSVToRGB(hue, 0.84f, 1f);
        // The grayscale dial selects both the gray level and the blend weight. With grayscale 0.5,
        // gray is 0.58 and the result lies halfway between the chromatic color and that gray. With
        // grayscale 1, the hue has no effect at all.
        float gray = Mathf.Lerp(0.18f, 0.98f, grayscale);
        Color grayColor = new Color(gray, gray, gray, 1f);
        Color color = Color.Lerp(chromatic, grayColor, grayscale);
        color.r *= Mathf.Clamp01(profile.vertexValue);
        color.g *= Mathf.Clamp01(profile.vertexValue);
        color.b *= Mathf.Clamp01(profile.vertexValue);
        // The alpha combines the per-vertex alpha with ambientOpacity. For example, 0.8 × 0.5
        // gives 0.4.
        color.a = Mathf.Clamp01(profile.vertexAlpha * profile.ambientOpacity);
        return color;
    }

    /// <summary>
    /// Returns the animated color for one vertex and, through scaleMultiplier, a size factor. index
    /// and count place the vertex along the shape so that the wave phases spread across all
    /// vertices.
    /// </summary>
    private static Color EvaluateVertexEffectColor(ShapeDialProfile profile, VertexEffectMode effectMode, int index, int count, out float scaleMultiplier)
    {
        Color color = EvaluateVertexColor(profile);
        scaleMultiplier = 1f;
        float speed = ClampColorCycleSpeed(profile != null ? profile.colorCycleSpeedMultiplier : 1f);
        // normalized runs from 0 at the first vertex to 1 at the last. For index 3 of 5 it is
        // 0.75. A single vertex, or a count of 0, gives 0 and avoids a division by zero.
        float normalized = count <= 1 ? 0f : index / (float)Mathf.Max(1, count - 1);
        // Unscaled time keeps effects moving even when Time.timeScale is 0. The color cycle speed
        // stretches or compresses every mode's animation equally.
        float scaledTime = Time.unscaledTime * speed;

        // Any mode without a case here, Off included, keeps the base color and a scale of 1.
        switch (SanitizeVertexEffectMode(effectMode))
        {
            case VertexEffectMode.Glow:
                scaleMultiplier = 1.12f;
                color = Color.Lerp(color, Color.white, 0.18f);
                break;
            case VertexEffectMode.Pulse:
                // Adding normalized × 2π spreads one full sine wave across the vertex sequence. A
                // pulse of 0.5 gives a scale of 1.1 and a 17% blend toward white.
                float pulse = 0.5f + Mathf.Sin(scaledTime * 3.2f + normalized * 6.28318f) * 0.5f;
                scaleMultiplier = Mathf.Lerp(0.72f, 1.48f, pulse);
                color = Color.Lerp(color, Color.white, pulse * 0.34f);
                color.a = Mathf.Clamp01(color.a * Mathf.Lerp(0.58f, 1f, pulse));
                break;
            case VertexEffectMode.Spark:
                // A vertex flashes during the first 16% of each cycle. The index × 0.137 offset
                // staggers the vertices so that they do not all flash together.
                bool flash = Mathf.Repeat(scaledTime * 0.95f + index * 0.137f, 1f) < 0.16f;
                scaleMultiplier = flash ? 1.65f : 0.78f;
                color = flash ? Color.Lerp(color, Color.white, 0.62f) : color * 0.78f;
                color.a = Mathf.Clamp01(color.a * (flash ? 1f : 0.42f));
                break;
            case VertexEffectMode.Halo:
                float haloPulse = 0.5f + 0.5f * Mathf.Sin(scaledTime * 1.45f + normalized * 6.28318f);
                scaleMultiplier = Mathf.Lerp(1.35f, 2.05f, haloPulse);
                color = Color.Lerp(color, new Color(0.72f, 0.96f, 1f, color.a), 0.48f);
                color.a = Mathf.Clamp01(color.a * 0.72f);
                break;
            case VertexEffectMode.Orbit:
                // normalized × 3 puts three orbit cycles across the vertex sequence. PingPong over
                // the doubled phase makes the scale rise and fall once per cycle.
                float orbitPhase = Mathf.Repeat(scaledTime * 0.48f + normalized * 3f, 1f);
                scaleMultiplier = Mathf.Lerp(0.78f, 1.7f, Mathf.SmoothStep(0f, 1f, Mathf.PingPong(orbitPhase * 2f, 1f)));
                // Orbit replaces the base color with a hue that drifts up to 0.28 away from
                // vertexHue. The alpha is then recomputed, because HSVToRGB returns full alpha.
                color = Color.HSVToRGB(Mathf.Repeat((profile != null ? profile.vertexHue : 0.08f) + orbitPhase * 0.28f, 1f), 0.82f, 1f);
                color.a = Mathf.Clamp01(profile != null ? profile.vertexAlpha * profile.ambientOpacity : 1f);
                break;
            case VertexEffectMode.BeaconBlink:
                // Raising the 0..1 sine to the fifth power turns it into short peaks. A mid value
                // of 0.5 becomes about 0.031, so each vertex stays dim and small most of the time.
                float beacon = Mathf.Pow(Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin(scaledTime * 5.8f + index * 0.31f)), 5f);
                scaleMultiplier = Mathf.Lerp(0.82f, 2.18f, beacon);
                color = Color.Lerp(color * 0.55f, Color.white, beacon);
                color.a = Mathf.Clamp01(color.a * Mathf.Lerp(0.38f, 1f, beacon));
                break;
            case VertexEffectMode.Trail:
                // A phase step of 12.566 (4π) spreads two trail waves across the vertex sequence,
                // compared with one for Pulse.
                float trail = 0.5f + 0.5f * Mathf.Sin(scaledTime * 1.9f + normalized * 12.566f);
                scaleMultiplier = Mathf.Lerp(0.84f, 1.34f, trail);
                color = Color.Lerp(color, new Color(0.62f, 0.95f, 1f, color.a), 0.36f);
                break;
            case VertexEffectMode.CometParticles:
                float phase = Mathf.Repeat(scaledTime * StartupBraidedAutoRotateSpeed + normalized * AutoRotateWanderMaxTargetSeconds, 1f);
                // sparkle is held at 1 for the first 22% of each phase cycle. After that it drops
                // to about 0.63 and eases down to 0 as the phase nears 1.
                float sparkle = phase < 0.22f ? 1f : Mathf.SmoothStep(0.72f, 0f, phase);
                scaleMultiplier = Mathf.Lerp(0.72f, 1.92f, sparkle);
                color = Color.Lerp(new Color(0.16f, 0.42f, 1f, color.a), new Color(1f, 0.92f, 0.46f, color.a), sparkle);
                color.a = Mathf.Clamp01(color.a * Mathf.Lerp(0.46f, 1f, sparkle));
                break;
            case VertexEffectMode.Burst:
                float burst = Mathf.Repeat(scaledTime * 0.62f + index * 0.071f, 1f);
                // emphasis peaks at 1 at the start of each burst and eases to 0 over the first 18%
                // of the cycle, then stays at 0. At burst 0.09 it is 0.5, which gives a scale of
                // about 1.545.
                float emphasis = burst < 0.18f ? Mathf.SmoothStep(1f, 0f, burst / 0.18f) : 0f;
                scaleMultiplier = Mathf.Lerp(0.64f, 2.45f, emphasis);
                color = Color.Lerp(color * 0.62f, Color.white, emphasis);
                color.a = Mathf.Clamp01(color.a * Mathf.Lerp(0.38f, 1f, emphasis));
                break;
            case VertexEffectMode.ConstellationPins:
                // Each index samples its own row of Perlin noise, and time slides the sample
                // slowly along that row. The 2.4 power in the white blend brightens only vertices
                // with high noise.
                float noise = Mathf.PerlinNoise(index * 0.173f, scaledTime * 0.28f);
                scaleMultiplier = Mathf.Lerp(0.68f, 1.36f, noise);
                color = Color.Lerp(new Color(0.42f, 0.62f, 1f, color.a), Color.white, Mathf.Pow(noise, 2.4f));
                color.a = Mathf.Clamp01(color.a * Mathf.Lerp(0.48f, 1f, noise));
                break;
        }

        // A final clamp keeps every channel in 0..1 whatever the chosen mode computed.
        color.r = Mathf.Clamp01(color.r);
        color.g = Mathf.Clamp01(color.g);
        color.b = Mathf.Clamp01(color.b);
        color.a = Mathf.Clamp01(color.a);
        return color;
    }

    /// <summary>
    /// Gives each mode's emission strength. Off and any unlisted mode fall back to a faint 0.08.
    /// </summary>
    private static float ResolveVertexEmissionMultiplier(VertexEffectMode effectMode)
    {
        switch (SanitizeVertexEffectMode(effectMode))
        {
            case VertexEffectMode.Glow:
                return 0.55f;
            case VertexEffectMode.Pulse:
                return 0.72f;
            case VertexEffectMode.Spark:
                return 0.95f;
            case VertexEffectMode.Halo:
                return 0.82f;
            case VertexEffectMode.Orbit:
                return 0.72f;
            case VertexEffectMode.BeaconBlink:
                return 1.05f;
            case VertexEffectMode.Trail:
                return 0.64f;
            case VertexEffectMode.CometParticles:
                return 1f;
            case VertexEffectMode.Burst:
                return 1.15f;
            case VertexEffectMode.ConstellationPins:
                return 0.78f;
            default:
                return 0.08f;
        }
    }

    /// <summary>
    /// Only Trail, CometParticles and Burst draw trails. The mode is compared as passed, so callers
    /// sanitize it first, as ConfigureVertexTrailRenderer does.
    /// </summary>
    public static bool UsesVertexTrailRenderer(VertexEffectMode mode)
    {
        return mode == VertexEffectMode.Trail ||
               mode == VertexEffectMode.CometParticles ||
               mode == VertexEffectMode.Burst;
    }

    public static float SanitizeVertexTrailLifetime(float value)
    {
        // A NaN, infinite or effectively zero lifetime is replaced by the default, and the result
        // is then clamped to the allowed range.
        if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0.0001f)
        {
            value = DefaultVertexTrailLifetimeSeconds;
        }

        return Mathf.Clamp(value, MinVertexTrailLifetimeSeconds, MaxVertexTrailLifetimeSeconds);
    }

    public static int ClearVertexTrailRenderers(GameObject root)
    {
        if (root == null)
        {
            return 0;
        }

        // Passing true includes inactive children, so trails on hidden vertices are cleared and
        // counted too.
        TrailRenderer[] trails = root.GetComponentsInChildren<TrailRenderer>(true);
        int cleared = 0;
        for (int i = 0; i < trails.Length; i++)
        {
            TrailRenderer trail = trails[i];
            if (trail == null)
            {
                continue;
            }

            trail.Clear();
            cleared++;
        }

        return cleared;
    }

    /// <summary>
    /// Trims each enabled trail to the most recent positions its lifetime can show at the given
    /// sample interval and returns the largest position count that remains.
    /// </summary>
    public static int TrimVertexTrailRenderersForDeterministicCapture(GameObject root, float sampleIntervalSeconds)
    {
        if (root == null)
        {
            return 0;
        }

        // An invalid or near-zero sample interval falls back to 1/60 of a second.
        float interval = float.IsNaN(sampleIntervalSeconds) || float.IsInfinity(sampleIntervalSeconds) || sampleIntervalSeconds <= 0.0001f
            ? (1f / 60f)
            : sampleIntervalSeconds;
        TrailRenderer[] trails = root.GetComponentsInChildren<TrailRenderer>(true);
        int maxPositionCount = 0;
        for (int i = 0; i < trails.Length; i++)
        {
            TrailRenderer trail = trails[i];
            // Disabled or empty trails are skipped and do not count toward the returned maximum.
            if (trail == null || !trail.enabled)
            {
                continue;
            }

            int count = trail.positionCount;
            if (count <= 0)
            {
                continue;
            }

            // The limit is the number of samples the lifetime spans, plus 2, kept within 2..96. A
            // 0.5 s lifetime at 1/60 s gives 32. A 2 s lifetime gives 122, which is clamped to 96.
            int meteorLimit = Mathf.Clamp(Mathf.CeilToInt(SanitizeVertexTrailLifetime(trail.time) / interval) + 2, 2, 96);
            if (count > meteorLimit)
            {
                Vector3[] storedPositions = new Vector3[count];
                // GetPositions reports how many entries it actually filled. The last retained
                // entries of that array are kept.
                int copied = trail.GetPositions(storedPositions);
                int retained = Mathf.Min(meteorLimit, copied);
                Vector3[] recentPositions = new Vector3[retained];
                Array.Copy(storedPositions, copied - retained, recentPositions, 0, retained);
                // Emission is paused while the trail is cleared and refilled, so that no new point
                // is added in between. The previous emitting state is then restored.
                bool wasEmitting = trail.emitting;
                trail.emitting = false;
                trail.Clear();
                trail.SetPositions(recentPositions);
                trail.emitting = wasEmitting;
                count = retained;
            }

            maxPositionCount = Mathf.Max(maxPositionCount, count);
        }

        return maxPositionCount;
    }

    /// <summary>
    /// Brings the TrailRenderer on a vertex renderer's object into line with the mode. For
    /// non-trail modes an existing trail is stopped, cleared and disabled rather than destroyed, so
    /// later trail modes can reuse it.
    /// </summary>
    private static void ConfigureVertexTrailRenderer(MeshRenderer renderer, Color color, VertexEffectMode effectMode, float vertexSize, float trailLifetimeSeconds, float effectSpeed)
    {
        if (renderer == null)
        {
            return;
        }

        TrailRenderer trail = renderer.GetComponent<TrailRenderer>();
        VertexEffectMode mode = SanitizeVertexEffectMode(effectMode);
        bool usesTrail = UsesVertexTrailRenderer(mode);
        if (!usesTrail)
        {
            if (trail != null)
            {
                trail.emitting = false;
                trail.Clear();
                trail.enabled = false;
            }

            return;
        }

        if (trail == null)
        {
            // The component is added only when first needed. Every setting below is rewritten on
            // each call, so reused trails pick up new colors and lifetimes.
            trail = renderer.gameObject.AddComponent<TrailRenderer>();
        }

        trail.enabled = true;
        trail.emitting = true;
        // With autodestruct off, the trail is not destroyed when the vertex stops moving.
        trail.autodestruct = false;
        trail.alignment = LineAlignment.View;
        trail.textureMode = LineTextureMode.Stretch;
        trail.numCornerVertices = 3;
        trail.numCapVertices = 4;
        trail.minVertexDistance = 0.004f;
        trail.time = SanitizeVertexTrailLifetime(trailLifetimeSeconds);

        // The width scales with vertex size, which has a floor of MinVertexSizeMultiplier, and is
        // clamped to 0.003..0.075. A vertex size of 2 gives 0.024, and Burst then widens the start
        // to about 0.032.
        float width = Mathf.Clamp(0.012f * Mathf.Max(MinVertexSizeMultiplier, vertexSize), 0.003f, 0.075f);
        trail.startWidth = mode == VertexEffectMode.Burst ? width * 1.35f : width;
        trail.endWidth = 0f;
        Color startColor = color;
        Color endColor = color;
        // The end alpha of 0 fades the tail out, and the end width of 0 narrows it to a point.
        endColor.a = 0f;
        if (mode == VertexEffectMode.CometParticles)
        {
            startColor = Color.Lerp(startColor, new Color(1f, 0.92f, 0.42f, startColor.a), 0.42f);
        }

        trail.startColor = startColor;
        trail.endColor = endColor;
        // The trail uses the renderer's shared material, so any edit to that material changes both
        // the vertex and its trail.
        trail.material = renderer.sharedMaterial;
    }

    /// <summary>
    /// Walks up from candidate, stopping before root, and returns the first transform that counts
    /// as a vertex. Null means that none of them does.
    /// </summary>
    private static Transform ResolveVertexTransform(Transform candidate, Transform root)
    {
        for (Transform current = candidate; current != null && current != root; current = current.parent)
        {
            if (IsVertexTransform(current))
            {
                return current;
            }
        }

        // The loop never runs when candidate is root itself, so root is tested directly here.
        return candidate != null && IsVertexTransform(candidate) ? candidate : null;
    }

    /// <summary>
    /// Sets each blend property only when the shader exposes it, so materials without these
    /// properties are left as they are. Only the transparent branch changes keywords and the render
    /// queue.
    /// </summary>
    private static void ConfigureVertexVisualMaterial(Material material, bool transparentOrGlowing)
    {
        if (material == null)
        {
            return;
        }

        const int blendSourceAlpha = 5;
        const int blendOneMinusSourceAlpha = 10;
        if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", blendSourceAlpha);
        if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", blendOneMinusSourceAlpha);
        if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", transparentOrGlowing ? 0 : 1);
        if (material.HasProperty("_Surface")) material.SetFloat("_Surface", transparentOrGlowing ? 1f : 0f);
        if (transparentOrGlowing)
        {
            material.EnableKeyword("_ALPHABLEND_ON");
            material.EnableKeyword("_EMISSION");
            // Queue Transparent + 90 draws these vertices after transparent objects at the default
            // transparent queue.
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 90;
        }
    }

    /// <summary>
    /// Ensure runs first so that faceRampStopCount matches the list. A null profile yields a single
    /// default stop.
    /// </summary>
    private static Color[] BuildFaceRampColors(ShapeDialProfile profile)
    {
        EnsureFaceRampDefaults(profile);
        int stopCount = profile != null ? Mathf.Clamp(profile.faceRampStopCount, 1, 250) : 1;
        Color[] colors = new Color[stopCount];
        for (int index = 0; index < stopCount; index++)
        {
            colors[index] = profile != null ? GetFaceRampColor(profile, index) : DefaultFaceRampColor(index);
        }

        return colors;
    }

    /// <summary>
    /// Ensure resizes the profile's palette list to requestedCount in place, so building colors
    /// also changes the stored count. A null profile gets requestedCount defaults, clamped to
    /// 1..250.
    /// </summary>
    private static Color[] BuildFacePaletteColors(ShapeDialProfile profile, int requestedCount)
    {
        EnsureFacePaletteDefaults(profile, requestedCount);
        int colorCount = profile != null ? Mathf.Clamp(profile.facePaletteColorCount, 1, 250) : Mathf.Clamp(requestedCount, 1, 250);
        Color[] colors = new Color[colorCount];
        for (int index = 0; index < colorCount; index++)
        {
            colors[index] = profile != null ? GetFacePaletteColor(profile, index) : DefaultFacePaletteColor(index);
        }

        return colors;
    }

    private static List<Color> CreateDefaultFaceRampColors(int stopCount)
    {
        int clampedCount = Mathf.Clamp(stopCount, 1, 250);
        List<Color> colors = new List<Color>(clampedCount);
        for (int index = 0; index < clampedCount; index++)
        {
            colors.Add(DefaultFaceRampColor(index));
        }

        return colors;
    }

    /// <summary>
    /// Returns a new list. Color is a struct, so edits to the copy never reach the source profile.
    /// </summary>
    private static List<Color> CloneFaceRampColors(ShapeDialProfile source)
    {
        if (source == null)
        {
            return CreateDefaultFaceRampColors(1);
        }

        EnsureFaceRampDefaults(source);
        int count = Mathf.Clamp(source.faceRampStopCount, 1, 250);
        List<Color> colors = new List<Color>(count);
        for (int index = 0; index < count; index++)
        {
            colors.Add(GetFaceRampColor(source, index));
        }

        return colors;
    }

    private static List<Color> CreateDefaultFacePaletteColors(int colorCount)
    {
        int clampedCount = Mathf.Clamp(colorCount, 1, 250);
        List<Color> colors = new List<Color>(clampedCount);
        for (int index = 0; index < clampedCount; index++)
        {
            colors.Add(DefaultFacePaletteColor(index));
        }

        return colors;
    }

    /// <summary>
    /// Normalizes the source to its own stored count first, which leaves its length unchanged
    /// unless it lies outside 1..250.
    /// </summary>
    private static List<Color> CloneFacePaletteColors(ShapeDialProfile source)
    {
        if (source == null)
        {
            return CreateDefaultFacePaletteColors(1);
        }

        EnsureFacePaletteDefaults(source, source.facePaletteColorCount);
        int count = Mathf.Clamp(source.facePaletteColorCount, 1, 250);
        List<Color> colors = new List<Color>(count);
        for (int index = 0; index < count; index++)
        {
            colors.Add(GetFacePaletteColor(source, index));
        }

        return colors;
    }

    /// <summary>
    /// Normalizes the ramp in place: list length, stop count, active index, color ranges and the
    /// legacy fields.
    /// </summary>
    private static void EnsureFaceRampDefaults(ShapeDialProfile profile)
    {
        if (profile == null)
        {
            return;
        }

        if (profile.faceRampColors == null)
        {
            profile.faceRampColors = new List<Color>();
        }

        // requestedCount is never below the current list length, so this step grows the list but
        // trims it only when it exceeds 250. For example, a stop count of 3 with 7 stored colors
        // keeps 7, and the stop count becomes 7.
        int requestedCount = Mathf.Clamp(Mathf.Max(profile.faceRampStopCount, profile.faceRampColors.Count), 1, 250);
        if (profile.faceRampColors.Count == 0)
        {
            for (int index = 0; index < requestedCount; index++)
            {
                // An empty list is seeded from the five legacy fields first, and defaults fill any
                // further stops.
                profile.faceRampColors.Add(index < 5 ? SanitizeLegacyFaceRampColor(profile, index) : DefaultFaceRampColor(index));
            }
        }

        while (profile.faceRampColors.Count < requestedCount)
        {
            profile.faceRampColors.Add(DefaultFaceRampColor(profile.faceRampColors.Count));
        }

        if (profile.faceRampColors.Count > requestedCount)
        {
            profile.faceRampColors.RemoveRange(requestedCount, profile.faceRampColors.Count - requestedCount);
        }

        profile.faceRampStopCount = Mathf.Clamp(profile.faceRampColors.Count, 1, 250);
        // The active stop index is clamped into the new stop range, so a shrunk ramp never leaves
        // it past the end.
        profile.faceRampActiveStopIndex = Mathf.Clamp(profile.faceRampActiveStopIndex, 0, Mathf.Max(0, profile.faceRampStopCount - 1));

        for (int index = 0; index < profile.faceRampColors.Count; index++)
        {
            profile.faceRampColors[index] = SanitizeFaceRampColor(profile.faceRampColors[index], index);
        }

        SyncLegacyFaceRampFields(profile);
    }

    /// <summary>
    /// Unlike the ramp, the palette is trimmed down to the requested count. A list of 8 with a
    /// request of 3 keeps the first 3.
    /// </summary>
    private static void EnsureFacePaletteDefaults(ShapeDialProfile profile, int requestedColorCount)
    {
        if (profile == null)
        {
            return;
        }

        if (profile.facePaletteColors == null)
        {
            profile.facePaletteColors = new List<Color>();
        }

        int requestedCount = Mathf.Clamp(Mathf.Max(1, requestedColorCount), 1, 250);
        while (profile.facePaletteColors.Count < requestedCount)
        {
            profile.facePaletteColors.Add(DefaultFacePaletteColor(profile.facePaletteColors.Count));
        }

        if (profile.facePaletteColors.Count > requestedCount)
        {
            profile.facePaletteColors.RemoveRange(requestedCount, profile.facePaletteColors.Count - requestedCount);
        }

        profile.facePaletteColorCount = Mathf.Clamp(profile.facePaletteColors.Count, 1, 250);
        profile.facePaletteActiveFaceIndex = Mathf.Clamp(profile.facePaletteActiveFaceIndex, 0, Mathf.Max(0, profile.facePaletteColorCount - 1));
        for (int index = 0; index < profile.facePaletteColors.Count; index++)
        {
            profile.facePaletteColors[index] = SanitizeFacePaletteColor(profile.facePaletteColors[index], index);
        }
    }

    /// <summary>
    /// The list takes priority. Indices 0..4 beyond the list fall back to the legacy fields, and
    /// anything else falls back to the default cycle.
    /// </summary>
    private static Color GetFaceRampColor(ShapeDialProfile profile, int index)
    {
        if (profile == null)
        {
            return DefaultFaceRampColor(index);
        }

        if (profile.faceRampColors != null && index >= 0 && index < profile.faceRampColors.Count)
        {
            return profile.faceRampColors[index];
        }

        switch (index)
        {
            case 0: return profile.faceRampColor0;
            case 1: return profile.faceRampColor1;
            case 2: return profile.faceRampColor2;
            case 3: return profile.faceRampColor3;
            case 4: return profile.faceRampColor4;
            default: return DefaultFaceRampColor(index);
        }
    }

    /// <summary>
    /// Writes are ignored outside 0..249. Gaps before the index are filled with defaults.
    /// </summary>
    private static void SetFaceRampColor(ShapeDialProfile profile, int index, Color color)
    {
        if (profile == null)
        {
            return;
        }

        if (index < 0 || index >= 250)
        {
            return;
        }

        if (profile.faceRampColors == null)
        {
            profile.faceRampColors = new List<Color>();
        }

        while (profile.faceRampColors.Count <= index)
        {
            profile.faceRampColors.Add(DefaultFaceRampColor(profile.faceRampColors.Count));
        }

        color = SanitizeFaceRampColor(color, index);
        profile.faceRampColors[index] = color;
        // Indices 0..4 are also mirrored into the legacy fields. faceRampStopCount is not updated
        // here, but the next EnsureFaceRampDefaults adopts the longer list because it takes the
        // larger of the two counts.
        switch (index)
        {
            case 0: profile.faceRampColor0 = color; break;
            case 1: profile.faceRampColor1 = color; break;
            case 2: profile.faceRampColor2 = color; break;
            case 3: profile.faceRampColor3 = color; break;
            case 4: profile.faceRampColor4 = color; break;
        }
    }

    private static Color GetFacePaletteColor(ShapeDialProfile profile, int index)
    {
        if (profile == null)
        {
            return DefaultFacePaletteColor(index);
        }

        if (profile.facePaletteColors != null && index >= 0 && index < profile.facePaletteColors.Count)
        {
            return profile.facePaletteColors[index];
        }

        return DefaultFacePaletteColor(index);
    }

    /// <summary>
    /// Unlike SetFaceRampColor, this updates the color count and the active index straight away.
    /// </summary>
    private static void SetFacePaletteColor(ShapeDialProfile profile, int index, Color color)
    {
        if (profile == null)
        {
            return;
        }

        if (index < 0 || index >= 250)
        {
            return;
        }

        if (profile.facePaletteColors == null)
        {
            profile.facePaletteColors = new List<Color>();
        }

        while (profile.facePaletteColors.Count <= index)
        {
            profile.facePaletteColors.Add(DefaultFacePaletteColor(profile.facePaletteColors.Count));
        }

        profile.facePaletteColors[index] = SanitizeFacePaletteColor(color, index);
        profile.facePaletteColorCount = Mathf.Clamp(profile.facePaletteColors.Count, 1, 250);
        profile.facePaletteActiveFaceIndex = Mathf.Clamp(profile.facePaletteActiveFaceIndex, 0, profile.facePaletteColorCount - 1);
    }

    /// <summary>
    /// The profile must be non-null, because its fields are read directly. Its caller passes one
    /// that has already been checked.
    /// </summary>
    private static Color SanitizeLegacyFaceRampColor(ShapeDialProfile profile, int index)
    {
        Color color;
        switch (index)
        {
            case 0: color = profile.faceRampColor0; break;
            case 1: color = profile.faceRampColor1; break;
            case 2: color = profile.faceRampColor2; break;
            case 3: color = profile.faceRampColor3; break;
            case 4: color = profile.faceRampColor4; break;
            default: color = DefaultFaceRampColor(index); break;
        }

        return SanitizeFaceRampColor(color, index);
    }

    /// <summary>
    /// Copies the first five ramp entries into the legacy fields. For an index past the list end,
    /// GetFaceRampColor returns the legacy field itself, so that field is left unchanged.
    /// </summary>
    private static void SyncLegacyFaceRampFields(ShapeDialProfile profile)
    {
        if (profile == null)
        {
            return;
        }

        profile.faceRampColor0 = GetFaceRampColor(profile, 0);
        profile.faceRampColor1 = GetFaceRampColor(profile, 1);
        profile.faceRampColor2 = GetFaceRampColor(profile, 2);
        profile.faceRampColor3 = GetFaceRampColor(profile, 3);
        profile.faceRampColor4 = GetFaceRampColor(profile, 4);
    }

    /// <summary>
    /// Non-finite RGB is replaced by the default for the index. An alpha at or below
    /// BatchedLineThicknessTolerance becomes SmoothSurfaceColorContinuity, and alpha never ends up
    /// below 0.05.
    /// </summary>
    private static Color SanitizeFaceRampColor(Color color, int fallbackIndex)
    {
        if (!IsFinite(color.r) || !IsFinite(color.g) || !IsFinite(color.b))
        {
            color = DefaultFaceRampColor(fallbackIndex);
        }

        color.r = Mathf.Clamp01(color.r);
        color.g = Mathf.Clamp01(color.g);
        color.b = Mathf.Clamp01(color.b);
        color.a = Mathf.Clamp(color.a <= BatchedLineThicknessTolerance ? SmoothSurfaceColorContinuity : color.a, 0.05f, 1f);
        return color;
    }

    private static Color SanitizeFacePaletteColor(Color color, int fallbackIndex)
    {
        if (!IsFinite(color.r) || !IsFinite(color.g) || !IsFinite(color.b))
        {
            color = DefaultFacePaletteColor(fallbackIndex);
        }

        color.r = Mathf.Clamp01(color.r);
        color.g = Mathf.Clamp01(color.g);
        color.b = Mathf.Clamp01(color.b);
        color.a = Mathf.Clamp(color.a <= BatchedLineThicknessTolerance ? SmoothSurfaceColorContinuity : color.a, 0.05f, 1f);
        return color;
    }

    private static Color DefaultFaceRampColor(int index)
    {
        // Five colors repeat by index. Index 7 maps to 2, and −3 maps to 3 through Abs.
        int paletteIndex = Mathf.Abs(index) % 5;
        switch (paletteIndex)
        {
            case 0: return new Color(1f, DefaultSdfSliceThickness, 0.42f, SmoothSurfaceColorContinuity);
            case 1: return new Color(0.05f, 0.92f, 1f, SmoothSurfaceColorContinuity);
            case 2: return new Color(1f, 0.95f, 0.08f, SmoothSurfaceColorContinuity);
            case 3: return new Color(0.5f, DefaultSdfSliceThickness, 1f, SmoothSurfaceColorContinuity);
            default: return new Color(0.08f, 1f, 0.38f, SmoothSurfaceColorContinuity);
        }
    }

    private static Color DefaultFacePaletteColor(int index)
    {
        // Each index moves the hue on by 0.131 from 0.73, wrapping at 1. Index 2 gives 0.992 and
        // index 3 wraps to 0.123. Negative indices are treated as 0.
        Color color = Color.HSVToRGB(Mathf.Repeat(0.73f + Mathf.Max(0, index) * 0.131f, 1f), 0.82f, 0.96f);
        color.a = SmoothSurfaceColorContinuity;
        return color;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Differs from the vertex color: grayscale also lowers saturation, and it blends in only 65%
    /// of the gray. At grayscale 1 the result is white mixed with 0.96 gray, which gives about
    /// 0.974 per channel.
    /// </summary>
    private static Color EvaluateFaceColor(ShapeDialProfile profile)
    {
        if (profile == null)
        {
            return new Color(0.42f, 0.18f, 0.86f, 0.72f);
        }

        float hue = Mathf.Repeat(profile.faceHue, 1f);
        float grayscale = Mathf.Clamp01(profile.faceGrayscale);
        Color chromatic = Color.HSVToRGB(hue, Mathf.Lerp(0.9f, 0f, grayscale), 1f);
        float gray = Mathf.Lerp(0.18f, 0.96f, grayscale);
        Color grayColor = new Color(gray, gray, gray, 1f);
        Color color = Color.Lerp(chromatic, grayColor, grayscale * 0.65f);
        color.r *= Mathf.Clamp01(profile.faceValue);
        color.g *= Mathf.Clamp01(profile.faceValue);
        color.b *= Mathf.Clamp01(profile.faceValue);
        color.a = Mathf.Clamp01(profile.faceAlpha * profile.ambientOpacity);
        return color;
    }

    /// <summary>
    /// Reverses the dial mapping approximately. Grayscale is 1 − saturation, so pure red gives hue
    /// 0, grayscale 0 and value 1. Alpha is ignored, and the gray blend in EvaluateFaceColor means
    /// a round trip may not return the same dials.
    /// </summary>
    private static void ColorToProfileChannels(Color color, out float hue, out float grayscale, out float value)
    {
        Color.RGBToHSV(color, out hue, out float saturation, out value);
        hue = Mathf.Repeat(hue, 1f);
        grayscale = Mathf.Clamp01(1f - saturation);
        value = Mathf.Clamp01(value);
    }
}
