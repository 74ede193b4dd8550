/*
 * Plays a timed preview of a 4D shape in edit mode and play mode alike. GeometryManager loads the
 * shape, and each Update moves a scrub clock forward from real time. RebuildShape sets up the
 * selection and caches the shape's Rotatable4DObject children. ApplyCurrentFrame turns the current
 * scrub time into a 4D rotation, edge and face fades and edge thickness, and pushes them to the
 * manager, the cached rotatables and the shape's renderers. EnsureShape refills the shared
 * currentShape and rotatables cache when it is empty, and camera framing runs only during a
 * rebuild.
 */
using System;
using UnityEngine;

/// <summary>
/// ExecuteAlways lets OnEnable and Update run in the editor too, so a change to scrubSeconds shows
/// up without entering play mode.
/// </summary>
[ExecuteAlways]
public class WelsatecTransitionLiveAutomation : MonoBehaviour
{
    public Shape4D.Shape4DType shape = Shape4D.Shape4DType.WelsatecSurface;
    public bool autoReframeCamera = true;
    public float cameraBoundsPadding = 0.52f;
    public Vector3 sceneRotationEuler = new Vector3(16f, -30f, 8f);
    public Vector3 cameraViewDirection = new Vector3(-1.12f, 0.48f, -1.22f);

    [Header("Scene")]
    public GeometryManager geometryManager;
    public Camera previewCamera;

    [Header("Playback")]
    public bool autoPlay = true;
    public bool loop = true;
    [Min(0f)]
    public float durationSeconds = 8f;
    [Range(0.1f, 2f)]
    public float playbackSpeed = 1f;
    [Range(0f, 8f)]
    public float scrubSeconds = 0f;

    [Header("Faces And Edges")]
    [Range(0f, 1f)]
    public float faceStartOpacity = 0.72f;
    [Range(0f, 1f)]
    public float faceBrightness = 0.68f;
    [Range(0f, 8f)]
    public float edgeFadeStartSeconds = 1.1f;
    [Range(0f, 8f)]
    public float edgeFadeEndSeconds = 4.9f;
    [Range(0f, 8f)]
    public float faceFadeStartSeconds = 1.4f;
    [Range(0f, 8f)]
    public float faceFadeEndSeconds = 5.1f;
    [Range(0f, 8f)]
    public float faceDisableSeconds = 5.5f;
    [Range(0.1f, 4f)]
    public float edgeThicknessStart = 1.02f;
    [Range(0.1f, 4f)]
    public float edgeThicknessEnd = 1.62f;
    [Range(0f, 8f)]
    public float edgeThicknessRampStartSeconds = 4.5f;
    [Range(0f, 8f)]
    public float edgeThicknessRampEndSeconds = 7.2f;

    [Header("Motion")]
    public bool removeExplicit3DRotation = true;
    public Vector3 wPlaneBaseAngles = new Vector3(0.52f, -0.42f, 0.18f);
    public Vector3 wPrimaryAmplitude = new Vector3(0.28f, 0.22f, 0.13f);
    public Vector3 wPrimarySpeed = new Vector3(0.55f, 0.47f, 0.40f);
    public Vector3 wPrimaryPhase = new Vector3(0.50f, 1.65f, 2.80f);
    public Vector3 wSecondaryAmplitude = new Vector3(0.11f, 0.09f, 0.05f);
    public Vector3 wSecondarySpeed = new Vector3(0.24f, 0.21f, 0.18f);
    public Vector3 wSecondaryPhase = new Vector3(2.10f, 0.25f, 1.05f);
    public Vector3 wTextureAmplitude = new Vector3(0.036f, 0.03f, 0f);
    public Vector3 wTextureSpeed = new Vector3(0.88f, 0.79f, 0f);
    public Vector3 wTexturePhase = new Vector3(1.35f, 2.45f, 0f);
    public Vector3 explicit3DLinearSpeed = Vector3.zero;
    public Vector3 explicit3DOscillationAmplitude = Vector3.zero;
    public Vector3 explicit3DOscillationSpeed = new Vector3(0.22f, 0.18f, 0.15f);
    public Vector3 explicit3DOscillationPhase = new Vector3(0.80f, 2.20f, 1.45f);

    [Header("End Stop")]
    public bool useEndStop = true;
    [Range(0f, 8f)]
    public float motionStopStartSeconds = 6.55f;
    [Range(0f, 8f)]
    public float motionStopEndSeconds = 7.74f;

    /// <summary>
    /// currentShape and rotatables cache what GeometryManager returned. The per-frame helpers read
    /// only this cache and do not ask the manager again.
    /// </summary>
    private GameObject currentShape;
    private Rotatable4DObject[] rotatables = Array.Empty<Rotatable4DObject>();
    /// <summary>
    /// Real-time sample from the previous Update, used to measure how much the playback clock
    /// should advance.
    /// </summary>
    private double lastRealtime;

    private void OnEnable()
    {
        // Seeding the sample here keeps the first Update after enabling from counting all the time
        // since startup. The 0.1 s delta clamp would also cap it.
        lastRealtime = Time.realtimeSinceStartupAsDouble;
        if (geometryManager != null)
        {
            RebuildShape();
        }
    }

    private void OnValidate()
    {
        // Each window's end is pushed to at least its start, so SmoothSeconds normally sees
        // ordered ranges. The duration stays positive for Mathf.Repeat and the clamps. The motion
        // stop window is kept at least 0.01 s long because ResolveMotionTime divides by its span.
        durationSeconds = Mathf.Max(0.1f, durationSeconds);
        playbackSpeed = Mathf.Max(0f, playbackSpeed);
        edgeFadeEndSeconds = Mathf.Max(edgeFadeStartSeconds, edgeFadeEndSeconds);
        faceFadeEndSeconds = Mathf.Max(faceFadeStartSeconds, faceFadeEndSeconds);
        faceDisableSeconds = Mathf.Max(faceFadeEndSeconds, faceDisableSeconds);
        edgeThicknessRampEndSeconds = Mathf.Max(edgeThicknessRampStartSeconds, edgeThicknessRampEndSeconds);
        motionStopEndSeconds = Mathf.Max(motionStopStartSeconds + 0.01f, motionStopEndSeconds);
    }

    private void Update()
    {
        if (geometryManager == null)
        {
            return;
        }

        EnsureShape();
        if (autoPlay)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // The delta is clamped to 0.1 s, so an editor stall or hitch moves the clock by at
            // most 0.1 times playbackSpeed. For example, a 2 s freeze at speed 1 adds only 0.1 s.
            float delta = Mathf.Clamp((float)(now - lastRealtime), 0f, 0.1f);
            lastRealtime = now;
            scrubSeconds += delta * playbackSpeed;
            // When looping, overshoot wraps around: duration 8 and scrub 8.05 become 0.05. Without
            // looping the clock holds at 8. A value exactly equal to the duration is not wrapped.
            if (loop && scrubSeconds > durationSeconds)
            {
                scrubSeconds = Mathf.Repeat(scrubSeconds, durationSeconds);
            }
            else
            {
                scrubSeconds = Mathf.Min(scrubSeconds, durationSeconds);
            }
        }

        // This runs even with autoPlay off, so a manually set scrubSeconds still drives the frame.
        ApplyCurrentFrame();
    }

    [ContextMenu("Rebuild Welsatec Preview")]
    public void RebuildShape()
    {
        if (geometryManager == null)
        {
            return;
        }

        // The shape must load first so the selection setters below act on it. The starting opacity
        // and thickness match frame 0 before ApplyCurrentFrame overwrites them.
        geometryManager.LoadShape(shape);
        geometryManager.ApplyOriginalPsychedelicFacePreset();
        geometryManager.SetSelectionDuocylinderSurfaceContinuity(1f);
        geometryManager.SetSelectionFacesVisible(true);
        geometryManager.SetSelectionEdgesVisible(true);
        geometryManager.SetSelectionVerticesVisible(false);
        geometryManager.SetSelectionFaceOpacity(faceStartOpacity);
        geometryManager.SetSelectionEdgeThicknessMultiplier(edgeThicknessStart);
        geometryManager.SetSelectionEdgeVisibilityMode(EdgeVisibilityMode.All);
        geometryManager.SetSelectionEdgeColorEffectMode(EdgeColorEffectMode.RainbowEdges);
        geometryManager.SetSelectionColorCycleSpeedMultiplier(0.45f);

        // Passing true to GetComponentsInChildren also collects rotatables on inactive children.
        currentShape = geometryManager.GetCurrentShape();
        rotatables = currentShape != null
            ? currentShape.GetComponentsInChildren<Rotatable4DObject>(true)
            : Array.Empty<Rotatable4DObject>();

        for (int i = 0; i < rotatables.Length; i++)
        {
            if (rotatables[i] == null)
            {
                continue;
            }

            rotatables[i].faceBrightness = faceBrightness;
            rotatables[i].SetPsychedelicAnimation(true);
            rotatables[i].RefreshPsychedelicFaceColors();
        }

        // FrameCamera resets the shape's position and rotation, so it runs before the frame is
        // applied.
        if (autoReframeCamera)
        {
            FrameCamera();
        }

        ApplyCurrentFrame();
    }

    [ContextMenu("Apply Current Scrub Time")]
    public void ApplyCurrentFrame()
    {
        if (geometryManager == null)
        {
            return;
        }

        EnsureShape();
        // Clamping keeps a scrub value set from outside, for example a negative one, inside 0 to
        // the duration.
        float seconds = Mathf.Clamp(scrubSeconds, 0f, durationSeconds);
        float motionTime = ResolveMotionTime(seconds);
        // Edge alpha rises from 0 to 1 while face alpha falls from faceStartOpacity to 0. With the
        // defaults at 3.25 s, the face window 1.4 to 5.1 gives a smoothed value of 0.5, so
        // faceAlpha is 0.36. The edge window 1.1 to 4.9 gives about 0.60.
        float edgeAlpha = SmoothSeconds(seconds, edgeFadeStartSeconds, edgeFadeEndSeconds);
        float surfaceProgress = SmoothSeconds(seconds, faceFadeStartSeconds, faceFadeEndSeconds);
        float surfaceAlpha = 1f - surfaceProgress;
        float faceAlpha = Mathf.Lerp(0f, faceStartOpacity, surfaceAlpha);
        // With the defaults, thickness is 1.02 until 4.5 s and reaches 1.62 from 7.2 s onward.
        float edgeThickness = Mathf.Lerp(
            edgeThicknessStart,
            edgeThicknessEnd,
            SmoothSeconds(seconds, edgeThicknessRampStartSeconds, edgeThicknessRampEndSeconds));

        // The effect override, rotation and edge colour phase all use motionTime rather than
        // seconds, so when the end stop freezes motion they freeze together.
        geometryManager.SetCaptureEffectTimeOverride(motionTime);
        ApplyWelsatecRotation(motionTime);
        geometryManager.SetSelectionEdgeThicknessMultiplier(edgeThickness);
        // With the defaults, faceAlpha is already 0 after 5.1 s, and the faces are hidden from 5.5
        // s onward.
        geometryManager.SetSelectionFacesVisible(seconds < faceDisableSeconds);
        geometryManager.SetSelectionFaceOpacity(faceAlpha);
        ApplyFaceBrightness();
        // Material alpha is written directly after the manager's opacity call, so this write is
        // the last one this frame.
        ForceSurfaceMaterialAlpha(faceAlpha);
        ApplySpectrumEdgeFade(motionTime, edgeAlpha);
    }

    [ContextMenu("Reset Latest Render Defaults")]
    public void ResetLatestRenderDefaults()
    {
        edgeFadeStartSeconds = 1.1f;
        edgeFadeEndSeconds = 4.9f;
        faceFadeStartSeconds = 1.4f;
        faceFadeEndSeconds = 5.1f;
        faceDisableSeconds = 5.5f;
        edgeThicknessRampStartSeconds = 4.5f;
        edgeThicknessRampEndSeconds = 7.2f;
        motionStopStartSeconds = 6.55f;
        motionStopEndSeconds = 7.74f;
        removeExplicit3DRotation = true;
        explicit3DLinearSpeed = Vector3.zero;
        explicit3DOscillationAmplitude = Vector3.zero;
        wPlaneBaseAngles = new Vector3(0.52f, -0.42f, 0.18f);
        wPrimaryAmplitude = new Vector3(0.28f, 0.22f, 0.13f);
        wPrimarySpeed = new Vector3(0.55f, 0.47f, 0.40f);
        wPrimaryPhase = new Vector3(0.50f, 1.65f, 2.80f);
        wSecondaryAmplitude = new Vector3(0.11f, 0.09f, 0.05f);
        wSecondarySpeed = new Vector3(0.24f, 0.21f, 0.18f);
        wSecondaryPhase = new Vector3(2.10f, 0.25f, 1.05f);
        wTextureAmplitude = new Vector3(0.036f, 0.03f, 0f);
        wTextureSpeed = new Vector3(0.88f, 0.79f, 0f);
        wTexturePhase = new Vector3(1.35f, 2.45f, 0f);
        RebuildShape();
    }

    public void FrameCamera()
    {
        if (previewCamera == null || currentShape == null)
        {
            return;
        }

        // The shape is placed at the origin with sceneRotationEuler before its bounds are
        // measured, so framing matches the rotated pose.
        currentShape.transform.position = Vector3.zero;
        currentShape.transform.rotation = Quaternion.Euler(sceneRotationEuler);
        Bounds bounds = ResolveBounds(currentShape);
        if (bounds.size.sqrMagnitude <= 0.000001f)
        {
            return;
        }

        Vector3 center = bounds.center;
        // The radius has a floor of 0.35. Distance is radius × padding ÷ tan(half the field of
        // view). For example, radius 2, padding 0.52 and a 60° field of view give 2 × 0.52 ÷ 0.577
        // ≈ 1.80.
        float radius = Mathf.Max(bounds.extents.magnitude, 0.35f);
        float distance = radius * Mathf.Max(0.05f, cameraBoundsPadding)
            / Mathf.Tan(previewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // A near-zero view direction cannot be normalized, so a fixed diagonal direction is used
        // instead.
        Vector3 direction = cameraViewDirection.sqrMagnitude > 0.0001f
            ? cameraViewDirection.normalized
            : new Vector3(-1f, 0.40f, -1f).normalized;
        previewCamera.transform.position = center + direction * distance;
        previewCamera.transform.LookAt(center, Vector3.up);
    }

    /// <summary>
    /// The cache is refetched when the shape is gone or has no rotatables. A shape with no
    /// rotatables is therefore looked up again on every call.
    /// </summary>
    private void EnsureShape()
    {
        if (currentShape != null && rotatables != null && rotatables.Length > 0)
        {
            return;
        }

        currentShape = geometryManager.GetCurrentShape();
        rotatables = currentShape != null
            ? currentShape.GetComponentsInChildren<Rotatable4DObject>(true)
            : Array.Empty<Rotatable4DObject>();
    }

    private void ApplyWelsatecRotation(float time)
    {
        // Each plane matrix is multiplied on the left, so against a column vector plane (0,1) acts
        // first and plane (2,3) acts last. Plane rotations do not commute, so reordering these
        // lines changes the pose. The first three planes take the 3D angles, and the planes paired
        // with index 3 take the w angles.
        Matrix4x4 rotation = Matrix4x4.identity;
        Vector3 w = ResolveWPlaneAngles(time);
        // When removeExplicit3DRotation is set, the three 3D planes get angle 0 whatever the
        // explicit settings are.
        Vector3 explicit3D = removeExplicit3DRotation ? Vector3.zero : Resolve3DAngles(time);

        rotation = Quaternion4D.FromPlaneAngle(0, 1, explicit3D.x).ToMatrix() * rotation;
        rotation = Quaternion4D.FromPlaneAngle(0, 2, explicit3D.y).ToMatrix() * rotation;
        rotation = Quaternion4D.FromPlaneAngle(1, 2, explicit3D.z).ToMatrix() * rotation;
        rotation = Quaternion4D.FromPlaneAngle(0, 3, w.x).ToMatrix() * rotation;
        rotation = Quaternion4D.FromPlaneAngle(1, 3, w.y).ToMatrix() * rotation;
        rotation = Quaternion4D.FromPlaneAngle(2, 3, w.z).ToMatrix() * rotation;

        for (int i = 0; i < rotatables.Length; i++)
        {
            if (rotatables[i] != null)
            {
                rotatables[i].ApplyRotation(rotation);
            }
        }
    }

    /// <summary>
    /// Each component is a base angle plus three sine waves. With the defaults at time 0, x is 0.52
    /// + 0.134 + 0.095 + 0.035 ≈ 0.784, and it can swing at most 0.426 either side of 0.52. The z
    /// texture amplitude is 0, so z uses only two waves by default.
    /// </summary>
    private Vector3 ResolveWPlaneAngles(float time)
    {
        return new Vector3(
            wPlaneBaseAngles.x
            + Mathf.Sin(time * wPrimarySpeed.x + wPrimaryPhase.x) * wPrimaryAmplitude.x
            + Mathf.Sin(time * wSecondarySpeed.x + wSecondaryPhase.x) * wSecondaryAmplitude.x
            + Mathf.Sin(time * wTextureSpeed.x + wTexturePhase.x) * wTextureAmplitude.x,
            wPlaneBaseAngles.y
            + Mathf.Sin(time * wPrimarySpeed.y + wPrimaryPhase.y) * wPrimaryAmplitude.y
            + Mathf.Sin(time * wSecondarySpeed.y + wSecondaryPhase.y) * wSecondaryAmplitude.y
            + Mathf.Sin(time * wTextureSpeed.y + wTexturePhase.y) * wTextureAmplitude.y,
            wPlaneBaseAngles.z
            + Mathf.Sin(time * wPrimarySpeed.z + wPrimaryPhase.z) * wPrimaryAmplitude.z
            + Mathf.Sin(time * wSecondarySpeed.z + wSecondaryPhase.z) * wSecondaryAmplitude.z
            + Mathf.Sin(time * wTextureSpeed.z + wTexturePhase.z) * wTextureAmplitude.z);
    }

    /// <summary>
    /// The linear term grows without bound over time. The defaults zero both the linear speeds and
    /// the amplitudes, so these angles are 0.
    /// </summary>
    private Vector3 Resolve3DAngles(float time)
    {
        return new Vector3(
            time * explicit3DLinearSpeed.x + Mathf.Sin(time * explicit3DOscillationSpeed.x + explicit3DOscillationPhase.x) * explicit3DOscillationAmplitude.x,
            time * explicit3DLinearSpeed.y + Mathf.Sin(time * explicit3DOscillationSpeed.y + explicit3DOscillationPhase.y) * explicit3DOscillationAmplitude.y,
            time * explicit3DLinearSpeed.z + Mathf.Sin(time * explicit3DOscillationSpeed.z + explicit3DOscillationPhase.z) * explicit3DOscillationAmplitude.z);
    }

    /// <summary>
    /// Before the stop window, time passes through unchanged. Inside the window it is eased by f(t)
    /// = t − t³ + 0.5t⁴, which starts at slope 1 and ends at slope 0. After the window it stays at
    /// start + span/2, which equals f(1). With the defaults, the span is 1.19 and motion freezes at
    /// 7.145 s. The midpoint t = 0.5 gives f = 0.406, or about 7.03 s.
    /// </summary>
    private float ResolveMotionTime(float seconds)
    {
        if (!useEndStop || seconds <= motionStopStartSeconds)
        {
            return seconds;
        }

        // The floor on the span avoids dividing by zero when the fields are set from code without
        // OnValidate running.
        float span = Mathf.Max(0.001f, motionStopEndSeconds - motionStopStartSeconds);
        float stopTime = motionStopStartSeconds + span * 0.5f;
        if (seconds >= motionStopEndSeconds)
        {
            return stopTime;
        }

        float t = Mathf.Clamp01((seconds - motionStopStartSeconds) / span);
        float easedPhase = t - t * t * t + 0.5f * t * t * t * t;
        return motionStopStartSeconds + span * easedPhase;
    }

    private void ApplyFaceBrightness()
    {
        // Brightness is clamped to 0–1 here and pushed to every rotatable each frame.
        float brightness = Mathf.Clamp01(faceBrightness);
        for (int i = 0; i < rotatables.Length; i++)
        {
            if (rotatables[i] == null)
            {
                continue;
            }

            rotatables[i].faceBrightness = brightness;
            rotatables[i].RefreshPsychedelicFaceColors();
        }
    }

    private void ApplySpectrumEdgeFade(float time, float alpha)
    {
        float clampedAlpha = Mathf.Clamp01(alpha);
        // Both values wrap into [0,1). At motionTime 7.145 the phase is 0.286 and the speed is
        // 0.322. Because they come from motionTime, they stop changing once the end stop holds.
        float phase = Mathf.Repeat(time * 0.18f, 1f);
        float speed = Mathf.Repeat(time * 0.045f, 1f);

        for (int i = 0; i < rotatables.Length; i++)
        {
            if (rotatables[i] == null)
            {
                continue;
            }

            rotatables[i].SetBatchedEdgeEffectColors(
                EdgeColorEffectMode.RainbowEdges,
                speed,
                phase,
                clampedAlpha);
        }

        // LineRenderers keep their RGB and only their alpha is replaced. These components are
        // collected again on every call.
        LineRenderer[] renderers = currentShape != null
            ? currentShape.GetComponentsInChildren<LineRenderer>(true)
            : Array.Empty<LineRenderer>();
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null)
            {
                continue;
            }

            Color start = renderers[i].startColor;
            Color end = renderers[i].endColor;
            start.a = clampedAlpha;
            end.a = clampedAlpha;
            renderers[i].startColor = start;
            renderers[i].endColor = end;
        }
    }

    /// <summary>
    /// Renderers named with vertex, edge or line (in any case) are skipped, and so are meshes whose
    /// first submesh uses line topology, so only face surfaces get this alpha.
    /// </summary>
    private void ForceSurfaceMaterialAlpha(float alpha)
    {
        if (currentShape == null)
        {
            return;
        }

        float clampedAlpha = Mathf.Clamp01(alpha);
        MeshRenderer[] surfaces = currentShape.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < surfaces.Length; i++)
        {
            MeshRenderer surface = surfaces[i];
            if (surface == null)
            {
                continue;
            }

            MeshFilter meshFilter = surface.GetComponent<MeshFilter>();
            Mesh mesh = meshFilter != null ? meshFilter.sharedMesh : null;
            string surfaceName = surface.gameObject.name.ToLowerInvariant();
            bool isVertexRenderer = surfaceName.Contains("vertex");
            bool isEdgeRenderer = surfaceName.Contains("edge") || surfaceName.Contains("line");
            bool isEdgeMesh = mesh != null && mesh.GetTopology(0) == MeshTopology.Lines;
            if (isVertexRenderer || isEdgeRenderer || isEdgeMesh)
            {
                continue;
            }

            // These are shared materials, so every renderer using the same material receives this
            // alpha too.
            Material[] materials = surface.sharedMaterials;
            if (materials == null)
            {
                continue;
            }

            for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                Material material = materials[materialIndex];
                if (material == null)
                {
                    continue;
                }

                // Both _BaseColor and _Color are checked, which covers shaders that expose either
                // property name. The colour's RGB is kept.
                if (material.HasProperty("_BaseColor"))
                {
                    Color color = material.GetColor("_BaseColor");
                    color.a = clampedAlpha;
                    material.SetColor("_BaseColor", color);
                }

                if (material.HasProperty("_Color"))
                {
                    Color color = material.GetColor("_Color");
                    color.a = clampedAlpha;
                    material.SetColor("_Color", color);
                }
            }
        }
    }

    /// <summary>
    /// This is smoothstep over a time window. For example, 3.25 s in the window 1.4 to 5.1 gives t
    /// = 0.5 and returns 0.5. A zero-length or reversed window acts as a hard step at its end.
    /// </summary>
    private static float SmoothSeconds(float seconds, float start, float end)
    {
        if (end <= start)
        {
            return seconds >= end ? 1f : 0f;
        }

        float t = Mathf.Clamp01((seconds - start) / (end - start));
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Merges the world bounds of enabled renderers on active objects and skips near-zero-size
    /// ones. The result starts from the first real bounds rather than default, so the origin is not
    /// pulled in by accident. When nothing qualifies, it returns zero-size bounds, and FrameCamera
    /// then does nothing.
    /// </summary>
    private static Bounds ResolveBounds(GameObject root)
    {
        Renderer[] renderers = root != null ? root.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
        bool foundBounds = false;
        Bounds combined = default;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }

            Bounds bounds = renderer.bounds;
            if (bounds.size.sqrMagnitude <= 0.000001f)
            {
                continue;
            }

            if (!foundBounds)
            {
                combined = bounds;
                foundBounds = true;
            }
            else
            {
                combined.Encapsulate(bounds);
            }
        }

        return foundBounds ? combined : new Bounds(Vector3.zero, Vector3.zero);
    }
}
