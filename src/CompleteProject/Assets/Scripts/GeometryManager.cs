using UnityEngine;
using UnityEngine.UI;
using Oculus.Interaction;
using UnityEngine.Networking;
using TMPro;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine.XR;
using System.Linq;
#if UNITY_XR_HANDS
using UnityEngine.XR.Hands;
#endif

public partial class GeometryManager : MonoBehaviour {
    private static void EnsureSurfaceTextureUvs(Mesh mesh, bool forceRegenerate = false) {
        if (mesh == null || mesh.vertexCount <= 0) {
            return;
        }

        if (!mesh.isReadable) {
            // Without CPU-side vertex data, keep whatever UVs the mesh already has.
            return;
        }

        Vector2[] existingUvs = mesh.uv;
        if (!forceRegenerate &&
            existingUvs != null &&
            existingUvs.Length == mesh.vertexCount) {
            return;
        }

        Vector3[] vertices = mesh.vertices;
        if (vertices == null || vertices.Length != mesh.vertexCount) {
            return;
        }

        Bounds bounds = mesh.bounds;
        Vector3 size = bounds.size;
        int uAxis = ResolveLargestAxis(size);
        int vAxis = ResolveSecondLargestAxis(size, uAxis);

        float uMin = AxisValue(bounds.min, uAxis);
        float vMin = AxisValue(bounds.min, vAxis);
        float uDenom = Mathf.Max(0.0001f, AxisValue(size, uAxis));
        float vDenom = Mathf.Max(0.0001f, AxisValue(size, vAxis));

        Vector2[] generatedUvs = new Vector2[mesh.vertexCount];
        for (int i = 0; i < vertices.Length; i++) {
            float u = (AxisValue(vertices[i], uAxis) - uMin) / uDenom;
            float v = (AxisValue(vertices[i], vAxis) - vMin) / vDenom;
            generatedUvs[i] = new Vector2(u, v);
        }

        mesh.uv = generatedUvs;
    }

    private static int ResolveLargestAxis(Vector3 size) {
        if (size.x >= size.y && size.x >= size.z) {
            return 0;
        }

        return size.y >= size.z ? 1 : 2;
    }

    private static int ResolveSecondLargestAxis(Vector3 size, int excluded) {
        float best = float.MinValue;
        int bestAxis = excluded == 0 ? 1 : 0;

        for (int axis = 0; axis < 3; axis++) {
            if (axis == excluded) {
                continue;
            }

            float axisSize = AxisValue(size, axis);
            if (axisSize > best) {
                best = axisSize;
                bestAxis = axis;
            }
        }

        return bestAxis;
    }

    private static float AxisValue(Vector3 value, int axis) {
        switch (axis) {
            case 0:
                return value.x;
            case 1:
                return value.y;
            default:
                return value.z;
        }
    }

    private void ApplyLabelColorToRoot(GameObject root, Shape4D.Shape4DType shape, ShapeDialProfile profile = null) {
        if (labelManager == null || root == null) {
            return;
        }

        ShapeDialProfile effectiveProfile = ResolveShapeDialProfile(root, shape, profile);
        labelManager.SetScopeColor(LabelType.Vertex, EvaluateLabelColor(effectiveProfile), GetLabelScopeKey(root));
    }

    private static Color EvaluateEdgeColor(ShapeDialProfile profile) {
        if (profile == null) {
            return new Color(0.56f, 0.92f, 1.0f, 1.0f);
        }

        float hue = Mathf.Repeat(profile.edgeHue, 1f);
        float grayscale = Mathf.Clamp01(profile.edgeGrayscale);
        Color hueColor = Color.HSVToRGB(hue, 0.95f, 1f);
        float gray = Mathf.Lerp(0.18f, 0.96f, grayscale);
        Color grayColor = new Color(gray, gray, gray, 1f);
        Color result = Color.Lerp(hueColor, grayColor, grayscale);
        result.r *= Mathf.Clamp01(profile.edgeValue);
        result.g *= Mathf.Clamp01(profile.edgeValue);
        result.b *= Mathf.Clamp01(profile.edgeValue);
        result.a = Mathf.Clamp01(profile.ambientOpacity);
        return result;
    }

    private static EdgeColorEffectMode ResolveEdgeColorEffectMode(ShapeDialProfile profile) {
        if (profile == null || !profile.edgePsychedelicModeEnabled) {
            return EdgeColorEffectMode.Off;
        }

        return SanitizeEdgeColorEffectMode(profile.edgeColorEffectMode);
    }

    private static EdgeColorEffectMode SanitizeEdgeColorEffectMode(EdgeColorEffectMode mode) {
        switch (mode) {
            case EdgeColorEffectMode.SolidStrobe: return EdgeColorEffectMode.SolidStrobe;
            case EdgeColorEffectMode.RainbowEdges: return EdgeColorEffectMode.RainbowEdges;
            case EdgeColorEffectMode.Electric: return EdgeColorEffectMode.Electric;
            case EdgeColorEffectMode.Plasma: return EdgeColorEffectMode.Plasma;
            case EdgeColorEffectMode.Fire: return EdgeColorEffectMode.Fire;
            case EdgeColorEffectMode.FlowDashes: return EdgeColorEffectMode.FlowDashes;
            case EdgeColorEffectMode.NeonTube: return EdgeColorEffectMode.NeonTube;
            case EdgeColorEffectMode.EnergyBeam: return EdgeColorEffectMode.EnergyBeam;
            case EdgeColorEffectMode.LightningBranches: return EdgeColorEffectMode.LightningBranches;
            case EdgeColorEffectMode.CometTrails: return EdgeColorEffectMode.CometTrails;
            case EdgeColorEffectMode.DottedChase: return EdgeColorEffectMode.DottedChase;
            case EdgeColorEffectMode.CircuitPulse: return EdgeColorEffectMode.CircuitPulse;
            case EdgeColorEffectMode.BraidedRope: return EdgeColorEffectMode.BraidedRope;
            case EdgeColorEffectMode.GlassFiber: return EdgeColorEffectMode.GlassFiber;
            case EdgeColorEffectMode.EmberSparks: return EdgeColorEffectMode.EmberSparks;
            case EdgeColorEffectMode.PrismaticStrobe: return EdgeColorEffectMode.PrismaticStrobe;
            case EdgeColorEffectMode.SpectralFilament: return EdgeColorEffectMode.SpectralFilament;
            default: return EdgeColorEffectMode.Off;
        }
    }

    private static EdgeVisibilityMode SanitizeEdgeVisibilityMode(EdgeVisibilityMode mode) {
        switch (mode) {
            case EdgeVisibilityMode.BackLayerOnly: return EdgeVisibilityMode.BackLayerOnly;
            case EdgeVisibilityMode.FrontLayerOnly: return EdgeVisibilityMode.FrontLayerOnly;
            default: return EdgeVisibilityMode.All;
        }
    }

    private static string DescribeEdgeVisibilityMode(EdgeVisibilityMode mode) {
        switch (SanitizeEdgeVisibilityMode(mode)) {
            case EdgeVisibilityMode.BackLayerOnly: return "Back-layer only";
            case EdgeVisibilityMode.FrontLayerOnly: return "Front-layer only";
            default: return "All";
        }
    }

    private static string DescribeEdgeColorEffect(EdgeColorEffectMode mode) {
        switch (mode) {
            case EdgeColorEffectMode.SolidStrobe: return "Pulse edge color";
            case EdgeColorEffectMode.RainbowEdges: return "Spectrum edge colors";
            case EdgeColorEffectMode.Electric: return "Electric edges";
            case EdgeColorEffectMode.Plasma: return "Plasma edges";
            case EdgeColorEffectMode.Fire: return "Fire edges";
            case EdgeColorEffectMode.FlowDashes: return "Flowing dash edges";
            case EdgeColorEffectMode.NeonTube: return "Neon tube edges";
            case EdgeColorEffectMode.EnergyBeam: return "Energy beam edges";
            case EdgeColorEffectMode.LightningBranches: return "Lightning branch edges";
            case EdgeColorEffectMode.CometTrails: return "Comet trail edges";
            case EdgeColorEffectMode.DottedChase: return "Dotted chase edges";
            case EdgeColorEffectMode.CircuitPulse: return "Circuit pulse edges";
            case EdgeColorEffectMode.BraidedRope: return "Braided rope edges";
            case EdgeColorEffectMode.GlassFiber: return "Glass fiber edges";
            case EdgeColorEffectMode.EmberSparks: return "Ember spark edges";
            case EdgeColorEffectMode.PrismaticStrobe: return "Prismatic strobe edges";
            case EdgeColorEffectMode.SpectralFilament: return "Spectral filament edges";
            default: return "Edge effect off";
        }
    }

    private static FaceColorEffectMode ResolveFaceColorEffectMode(ShapeDialProfile profile) {
        if (profile == null) {
            return FaceColorEffectMode.Off;
        }

        return SanitizeFaceColorEffectMode(profile.faceColorEffectMode);
    }

    private static FaceColorEffectMode SanitizeFaceColorEffectMode(FaceColorEffectMode mode) {
        switch (mode) {
            case FaceColorEffectMode.HueOrbit: return FaceColorEffectMode.HueOrbit;
            case FaceColorEffectMode.SolidStrobe: return FaceColorEffectMode.SolidStrobe;
            case FaceColorEffectMode.PastelGradient: return FaceColorEffectMode.PastelGradient;
            case FaceColorEffectMode.PrismaticWash: return FaceColorEffectMode.PrismaticWash;
            case FaceColorEffectMode.ColorRamp: return FaceColorEffectMode.ColorRamp;
            case FaceColorEffectMode.FacePalette: return FaceColorEffectMode.FacePalette;
            case FaceColorEffectMode.Iridescent: return FaceColorEffectMode.Iridescent;
            case FaceColorEffectMode.ContourBands: return FaceColorEffectMode.ContourBands;
            case FaceColorEffectMode.HologramScanlines: return FaceColorEffectMode.HologramScanlines;
            case FaceColorEffectMode.Heatmap: return FaceColorEffectMode.Heatmap;
            case FaceColorEffectMode.LiquidMetal: return FaceColorEffectMode.LiquidMetal;
            case FaceColorEffectMode.GlassGel: return FaceColorEffectMode.GlassGel;
            case FaceColorEffectMode.MoireRipple: return FaceColorEffectMode.MoireRipple;
            case FaceColorEffectMode.StarfieldShimmer: return FaceColorEffectMode.StarfieldShimmer;
            case FaceColorEffectMode.CellularVoronoi: return FaceColorEffectMode.CellularVoronoi;
            case FaceColorEffectMode.CheckerGrid: return FaceColorEffectMode.CheckerGrid;
            case FaceColorEffectMode.SpectralFilament: return FaceColorEffectMode.SpectralFilament;
            default: return FaceColorEffectMode.Off;
        }
    }

    private static bool IsAtmosphericFaceEffect(FaceColorEffectMode mode) {
        return mode == FaceColorEffectMode.HologramScanlines || mode == FaceColorEffectMode.Heatmap ||
               mode == FaceColorEffectMode.LiquidMetal || mode == FaceColorEffectMode.GlassGel ||
               mode == FaceColorEffectMode.MoireRipple || mode == FaceColorEffectMode.StarfieldShimmer ||
               mode == FaceColorEffectMode.CellularVoronoi || mode == FaceColorEffectMode.CheckerGrid;
    }

    private static VertexEffectMode ResolveVertexEffectMode(ShapeDialProfile profile) {
        return profile != null ? SanitizeVertexEffectMode(profile.vertexEffectMode) : VertexEffectMode.Off;
    }

    private static VertexEffectMode SanitizeVertexEffectMode(VertexEffectMode mode) {
        switch (mode) {
            case VertexEffectMode.Glow: return VertexEffectMode.Glow;
            case VertexEffectMode.Pulse: return VertexEffectMode.Pulse;
            case VertexEffectMode.Spark: return VertexEffectMode.Spark;
            case VertexEffectMode.Halo: return VertexEffectMode.Halo;
            case VertexEffectMode.Orbit: return VertexEffectMode.Orbit;
            case VertexEffectMode.BeaconBlink: return VertexEffectMode.BeaconBlink;
            case VertexEffectMode.Trail: return VertexEffectMode.Trail;
            case VertexEffectMode.CometParticles: return VertexEffectMode.CometParticles;
            case VertexEffectMode.Burst: return VertexEffectMode.Burst;
            case VertexEffectMode.ConstellationPins: return VertexEffectMode.ConstellationPins;
            default: return VertexEffectMode.Off;
        }
    }

    private static string DescribeFaceColorEffect(FaceColorEffectMode mode) {
        switch (mode) {
            case FaceColorEffectMode.HueOrbit: return "Face hue orbit";
            case FaceColorEffectMode.SolidStrobe: return "Face solid strobe";
            case FaceColorEffectMode.PastelGradient: return "Pastel smooth gradient";
            case FaceColorEffectMode.PrismaticWash: return "Prismatic colors";
            case FaceColorEffectMode.ColorRamp: return "Face gradient";
            case FaceColorEffectMode.FacePalette: return "Face color slots";
            case FaceColorEffectMode.Iridescent: return "Iridescent faces";
            case FaceColorEffectMode.ContourBands: return "Contour face bands";
            case FaceColorEffectMode.HologramScanlines: return "Hologram scanlines";
            case FaceColorEffectMode.Heatmap: return "Heatmap faces";
            case FaceColorEffectMode.LiquidMetal: return "Liquid metal faces";
            case FaceColorEffectMode.GlassGel: return "Glass gel faces";
            case FaceColorEffectMode.MoireRipple: return "Moire ripple faces";
            case FaceColorEffectMode.StarfieldShimmer: return "Starfield shimmer";
            case FaceColorEffectMode.CellularVoronoi: return "Cellular faces";
            case FaceColorEffectMode.CheckerGrid: return "Checker grid faces";
            case FaceColorEffectMode.SpectralFilament: return "Spectral filament faces";
            default: return "Face color effect off";
        }
    }

    private static string DescribeVertexEffect(VertexEffectMode mode) {
        switch (mode) {
            case VertexEffectMode.Glow: return "Vertex glow";
            case VertexEffectMode.Pulse: return "Vertex pulse";
            case VertexEffectMode.Spark: return "Vertex sparkle";
            case VertexEffectMode.Halo: return "Vertex halos";
            case VertexEffectMode.Orbit: return "Vertex orbit";
            case VertexEffectMode.BeaconBlink: return "Beacon blink";
            case VertexEffectMode.Trail: return "Vertex trails";
            case VertexEffectMode.CometParticles: return "Comet vertices";
            case VertexEffectMode.Burst: return "Vertex burst";
            case VertexEffectMode.ConstellationPins: return "Constellation pins";
            default: return "Vertex effect off";
        }
    }

    private static bool UsesPerEdgeVertexColors(EdgeColorEffectMode mode) {
        switch (mode) {
            case EdgeColorEffectMode.SolidStrobe:
            case EdgeColorEffectMode.PrismaticStrobe:
            case EdgeColorEffectMode.RainbowEdges:
            case EdgeColorEffectMode.Electric:
            case EdgeColorEffectMode.Plasma:
            case EdgeColorEffectMode.Fire:
            case EdgeColorEffectMode.FlowDashes:
            case EdgeColorEffectMode.NeonTube:
            case EdgeColorEffectMode.EnergyBeam:
            case EdgeColorEffectMode.LightningBranches:
            case EdgeColorEffectMode.CometTrails:
            case EdgeColorEffectMode.DottedChase:
            case EdgeColorEffectMode.CircuitPulse:
            case EdgeColorEffectMode.BraidedRope:
            case EdgeColorEffectMode.GlassFiber:
            case EdgeColorEffectMode.EmberSparks:
            case EdgeColorEffectMode.SpectralFilament:
                return true;
            default:
                return false;
        }
    }

    private Color EvaluateEdgeEffectColor(
        ShapeDialProfile profile,
        EdgeColorEffectMode mode,
        int index,
        int count,
        float phaseOffset,
        float effectSpeed
    ) {
        EdgeColorEffectMode effectiveMode = SanitizeEdgeColorEffectMode(mode);
        float speed = ClampColorCycleSpeed(effectSpeed);
        float baseHue = profile != null ? Mathf.Repeat(profile.edgeHue, 1f) : 0.58f;
        float normalized = count <= 1
            ? 0f
            : (float)index / Mathf.Max(1, count - 1);
        float effectTime = ResolveEffectTimeSeconds() * speed;
        Color result;

        switch (effectiveMode) {
            case EdgeColorEffectMode.SolidStrobe: {
                float colorIndex = Mathf.Floor(Mathf.Repeat(effectTime * 2.6f, 1f) * 6f);
                float visibilityWave = Mathf.PingPong(effectTime * 7.8f, 1f);
                bool visible = visibilityWave > 0.42f;
                result = Color.HSVToRGB(Mathf.Repeat(baseHue + colorIndex / 6f, 1f), 0.96f,
                    visible ? 1f : 0.34f);
                if (visibilityWave > 0.82f) {
                    result = Color.Lerp(result, Color.white, 0.18f);
                }
                result.a = visible ? 1f : 0.32f;
                break;
            }
            case EdgeColorEffectMode.PrismaticStrobe: {
                float colorIndex = Mathf.Floor(
                    Mathf.Repeat(effectTime * 2.6f + phaseOffset + normalized * MinHoneycombSpacing, 1f) * 6f);
                float visibilityWave = Mathf.PingPong(
                    effectTime * 7.8f + phaseOffset * 2.2f + normalized * 0.4f, 1f);
                bool visible = visibilityWave > 0.42f;
                result = Color.HSVToRGB(Mathf.Repeat(baseHue + colorIndex / 6f, 1f), 0.96f,
                    visible ? 1f : 0.34f);
                if (visibilityWave > 0.82f) {
                    result = Color.Lerp(result, Color.white, 0.18f);
                }
                result.a = visible ? 1f : 0.32f;
                break;
            }
            case EdgeColorEffectMode.RainbowEdges:
                result = Color.HSVToRGB(
                    Mathf.Repeat(baseHue + normalized * 0.86f + phaseOffset + effectTime * 0.16f, 1f),
                    0.95f,
                    1f
                );
                break;
            case EdgeColorEffectMode.Electric: {
                float arc = Mathf.PingPong(effectTime * 1.9f + phaseOffset + index * 0.173f, 1f);
                Color hot = Color.HSVToRGB(Mathf.Repeat(baseHue - 0.045f, 1f), 0.94f, 0.92f);
                Color spark = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.055f, 1f), 0.68f, 1f);
                Color flash = new Color(0.92f, 1f, 1f, 1f);
                result = arc > 0.86f
                    ? flash
                    : Color.Lerp(hot, spark, Mathf.SmoothStep(0f, 1f, arc));
                break;
            }
            case EdgeColorEffectMode.Plasma: {
                Color violet = Color.HSVToRGB(Mathf.Repeat(baseHue, 1f), 0.92f, 0.96f);
                Color magenta = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.15f, 1f), 0.82f, 1f);
                Color cool = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.3f, 1f), 0.64f, 1f);
                float phase = Mathf.Repeat(
                    baseHue * 0.2f + normalized * 0.73f + phaseOffset + effectTime * 0.13f, 1f);
                result = phase < 0.5f
                    ? Color.Lerp(violet, magenta, Mathf.SmoothStep(0f, 1f, phase * 2f))
                    : Color.Lerp(magenta, cool, Mathf.SmoothStep(0f, 1f, (phase - 0.5f) * 2f));
                break;
            }
            case EdgeColorEffectMode.Fire: {
                Color red = new Color(0.95f, 0.08f, 0f, 1f);
                Color orange = new Color(1f, 0.42f, 0f, 1f);
                Color yellow = new Color(1f, 0.95f, 0.14f, 1f);
                float flicker = Mathf.PingPong(normalized * 1.3f + phaseOffset + effectTime * 0.24f, 1f);
                result = flicker < 0.55f
                    ? Color.Lerp(red, orange, Mathf.SmoothStep(0f, 1f, flicker / 0.55f))
                    : Color.Lerp(orange, yellow, Mathf.SmoothStep(0f, 1f, (flicker - 0.55f) / 0.45f));
                break;
            }
            case EdgeColorEffectMode.FlowDashes: {
                float phase = Mathf.Repeat(normalized * 4.5f + phaseOffset + effectTime * 0.42f, 1f);
                Color dark = Color.HSVToRGB(Mathf.Repeat(baseHue - 0.04f, 1f), 0.82f, 0.42f);
                Color flowCore = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.03f, 1f), 0.32f, 1f);
                result = Color.Lerp(dark, flowCore, phase < 0.38f ? 1f : 0.16f);
                result.a = phase < 0.38f ? 1f : 0.14f;
                break;
            }
            case EdgeColorEffectMode.NeonTube: {
                float glow = 0.72f + 0.28f * Mathf.Sin(effectTime * 2.4f + normalized * Mathf.PI * 2f + phaseOffset);
                Color edge = Color.HSVToRGB(baseHue, 0.92f, 1f);
                result = Color.Lerp(edge, Color.white, glow * 0.36f);
                result.a = Mathf.Lerp(0.64f, 1f, glow);
                break;
            }
            case EdgeColorEffectMode.EnergyBeam: {
                float center = Mathf.Repeat(normalized * 2.6f - effectTime * 0.34f + phaseOffset, 1f);
                float beam = Mathf.Exp(-Mathf.Pow((center - 0.5f) * 3.2f, 2f));
                Color cool = Color.HSVToRGB(baseHue, 0.94f, 1f);
                Color warm = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.07f, 1f), 0.2f, 1f);
                result = Color.Lerp(cool, warm, beam);
                result.a = Mathf.Lerp(0.38f, 1f, beam);
                break;
            }
            case EdgeColorEffectMode.LightningBranches: {
                float branchNoise = Mathf.PerlinNoise(index * 0.37f, effectTime * 0.82f + phaseOffset);
                float flashNoise = Mathf.PerlinNoise(normalized * 9.5f + phaseOffset, effectTime * 1.35f);
                Color blue = Color.HSVToRGB(Mathf.Repeat(baseHue - 0.035f, 1f), 0.86f, 0.96f);
                Color white = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.08f, 1f), 0.34f, 1f);
                result = Color.Lerp(blue, white, Mathf.SmoothStep(0.2f, 1f, branchNoise));
                if (flashNoise > 0.72f) {
                    result = Color.Lerp(result, Color.white, 0.68f);
                }
                result.a = Mathf.Lerp(0.3f, 1f, Mathf.Max(branchNoise, flashNoise));
                break;
            }
            case EdgeColorEffectMode.CometTrails: {
                float tail = Mathf.Repeat(normalized * 3.2f - effectTime * 0.28f + phaseOffset, 1f);
                float fade = 1f - Mathf.SmoothStep(0f, 0.82f, tail);
                Color ion = Color.HSVToRGB(Mathf.Repeat(baseHue - 0.04f, 1f), 0.84f, 0.95f);
                Color cold = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.14f, 1f), 0.36f, 1f);
                result = Color.Lerp(ion, cold, fade);
                result.a = Mathf.Lerp(0.18f, 1f, fade);
                break;
            }
            case EdgeColorEffectMode.DottedChase: {
                float dots = Mathf.Repeat(normalized * 8f - effectTime * 0.55f + phaseOffset, 1f);
                bool dot = dots < 0.22f;
                result = Color.HSVToRGB(baseHue, 0.86f, 1f);
                result = Color.Lerp(result * 0.32f, Color.white, (dot ? 1f : 0.08f) * 0.42f);
                result.a = dot ? 1f : 0.08f;
                break;
            }
            case EdgeColorEffectMode.CircuitPulse: {
                float route = Mathf.Repeat((index % 7) * 0.137f + phaseOffset + effectTime * 0.18f, 1f);
                float pulse = Mathf.SmoothStep(0.82f, 1f, Mathf.PingPong(route * 2f, 1f));
                Color base0 = Color.HSVToRGB(baseHue, 0.7f, 0.28f);
                Color pulseColor = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.04f, 1f), SmoothSurfaceColorContinuity, 1f);
                result = Color.Lerp(base0, pulseColor, pulse);
                result.a = Mathf.Lerp(0.32f, 1f, pulse);
                break;
            }
            case EdgeColorEffectMode.BraidedRope: {
                float strand = 0.5f + 0.5f * Mathf.Sin(normalized * Mathf.PI * 6f + effectTime * 1.1f + phaseOffset);
                Color primary = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.06f, 1f), 0.82f, 0.96f);
                Color secondary = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.22f, 1f), 0.68f, 0.92f);
                result = Color.Lerp(primary, secondary, Mathf.SmoothStep(0f, 1f, strand));
                result.a = 0.94f;
                break;
            }
            case EdgeColorEffectMode.GlassFiber: {
                float shimmer = Mathf.Pow(Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin(normalized * 11.7f + effectTime * 2.1f + phaseOffset)), 3.2f);
                result = Color.Lerp(Color.HSVToRGB(baseHue, 0.28f, 1f), Color.white, shimmer);
                result.a = Mathf.Lerp(0.28f, 0.82f, shimmer);
                break;
            }
            case EdgeColorEffectMode.EmberSparks: {
                float ignition = Mathf.PerlinNoise(index * 0.49f + phaseOffset, effectTime * 1.25f);
                Color dark = new Color(0.38f, 0.02f, 0f, 1f);
                Color red = new Color(1f, 0.24f, 0.02f, 1f);
                Color hot = new Color(1f, 0.92f, 0.38f, 1f);
                result = ignition > 0.86f ? hot : Color.Lerp(dark, red, Mathf.SmoothStep(0.2f, 0.86f, ignition));
                result.a = Mathf.Lerp(0.28f, 1f, ignition);
                break;
            }
            case EdgeColorEffectMode.SpectralFilament: {
                float serration = 0.5f + 0.5f * Mathf.Sin(normalized * 31f + effectTime * 0.92f + phaseOffset * 5.3f);
                float bead = Mathf.PerlinNoise(index * 0.213f + phaseOffset * 1.7f, effectTime * 0.18f + normalized * 5.1f);
                float energy = Mathf.Pow(Mathf.Clamp01(Mathf.Max(serration, bead)), 3.4f);
                Color spectral = Color.HSVToRGB(
                    Mathf.Repeat(
                        baseHue + normalized * 0.92f + phaseOffset * 0.27f + effectTime * 0.055f,
                        1f),
                    SmoothSurfaceColorContinuity,
                    1f
                );
                Color heat = Color.Lerp(spectral, Color.white, 0.42f);
                result = Color.Lerp(spectral, heat, energy);
                result.a = Mathf.Lerp(0.42f, 0.96f, energy);
                break;
            }
            default:
                result = Color.HSVToRGB(Mathf.Repeat(baseHue + effectTime * 0.22f, 1f), 0.95f, 1f);
                break;
        }

        result.a = Mathf.Clamp01(result.a * (profile != null ? profile.ambientOpacity : 1f));
        return result;
    }
}
