/*
 * Drives how 4D shape objects look: it enables or hides each shape's edge, vertex and face
 * renderers, scales edge widths and transparency, colours edges, and builds an extra additive line
 * overlay for animated edge effects. ApplyVisualChannels is the full pass for one root;
 * ApplyEdgeThicknessToLoadedShapes repeats the colour and thickness part for the primary shape and
 * every wrapper. Each step rebuilds the same edge-visibility decision from the shape's dial
 * profile and from whether an animated effect is eligible. Edge renderers then get standard edges
 * or the overlay, but never both. The dictionaries baseLineWidths, baseEdgeMaterialColors and
 * edgeEffectOverlayStates keep original widths, base colours and overlay objects across calls, so
 * repeated passes start from stored values instead of compounding.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Full visual pass for one shape root: works out the profile, sets renderer visibility, then
    /// applies colour, thickness, presentation mode, opacity and interaction state in that order.
    /// Thickness runs after edge colour because colouring writes full-alpha material colours and
    /// the base-colour cache, which the thickness step then fades.
    /// </summary>
    private void ApplyVisualChannels(GameObject root)
    {
        if (root == null) return;
        // The primary shape keeps its own stored type; any other root, including every root when
        // primaryRotatable is null, is resolved as a wrapper.
        Shape4D.Shape4DType shapeType = root == (primaryRotatable != null ? primaryRotatable.gameObject : null)
            ? primaryShapeType
            : ResolveShapeTypeForWrapper(root);
        ShapeDialProfile profile = ResolveShapeDialProfile(root, shapeType);
        bool shapeVisible = ShouldShapeBeVisible(root, profile);
        // Without a profile, the manager-wide vertex, edge and face toggles apply instead.
        bool profileVerticesVisible = profile != null ? profile.verticesVisible : verticesVisible;
        bool profileEdgesVisible = profile != null ? profile.edgesVisible : edgesVisible;
        bool profileFacesVisible = profile != null ? profile.facesVisible : facesVisible;
        bool actualEdgeEffectEligible = IsActualRuntimeEdgeEffectEligible(root, profile, out _);
        // Edges are either standard or overlay, never both. With edges on and an eligible effect,
        // only the overlay shows; with the effect ineligible, only the standard edges show; with
        // edges off or the shape hidden, neither shows.
        bool standardEdgesVisible = shapeVisible && profileEdgesVisible && !actualEdgeEffectEligible;
        bool actualEdgeEffectsVisible = shapeVisible && profileEdgesVisible && actualEdgeEffectEligible;

        LineRenderer[] lineRenderers = root.GetComponentsInChildren<LineRenderer>(true);
        foreach (LineRenderer line in lineRenderers)
        {
            if (line == null) continue;
            // The overlay's own LineRenderers live under the same root, so they are told apart by
            // transform and follow the effect flag rather than the standard one.
            line.enabled = IsRuntimeEdgeEffectOverlayTransform(line.transform)
                ? actualEdgeEffectsVisible
                : standardEdgesVisible;
        }

        MeshRenderer[] meshRenderers = root.GetComponentsInChildren<MeshRenderer>(true);
        foreach (MeshRenderer meshRenderer in meshRenderers)
        {
            if (meshRenderer == null) continue;

            MeshFilter filter = meshRenderer.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            string name = meshRenderer.gameObject.name.ToLowerInvariant();
            bool isVertexObject = IsVertexVisualObject(meshRenderer.gameObject, root);
            // Name matching is case-insensitive through the lowercase copy, so "EdgeMesh" or
            // "OutlineA" both count as edge objects.
            bool isLineObject = name.Contains("edge") || name.Contains("line");

            // The edge test comes before the vertex test, so an object that looks like both is
            // treated only as an edge.
            if (IsLineMesh(mesh) || isLineObject)
            {
                meshRenderer.enabled = IsRuntimeEdgeEffectOverlayTransform(meshRenderer.transform)
                    ? actualEdgeEffectsVisible
                    : standardEdgesVisible;
                continue;
            }

            if (isVertexObject)
            {
                bool enableVertex = shapeVisible && profileVerticesVisible;
                meshRenderer.enabled = enableVertex;
                // Vertex objects are also activated or deactivated, not just hidden; checking
                // activeSelf first avoids redundant SetActive calls.
                if (meshRenderer.gameObject.activeSelf != enableVertex)
                {
                    meshRenderer.gameObject.SetActive(enableVertex);
                }
                continue;
            }

            // Whatever is neither an edge nor a vertex is treated as a face.
            meshRenderer.enabled = shapeVisible && profileFacesVisible;
        }

        float edgeThicknessMultiplier = ResolveShapeDialProfile(root, shapeType).edgeThicknessMultiplier;
        ApplyVertexColorToRoot(root, profile);
        ApplyEdgeColorToRoot(root, profile);
        ApplyEdgeThickness(root, edgeThicknessMultiplier);
        ApplyEdgeVisibilityPresentationToRoot(root, standardEdgesVisible, profile);
        if (ResolveEdgeColorEffectMode(profile) == EdgeColorEffectMode.RainbowEdges)
        {
            ApplyBatchedEdgeRainbowColorsToRoot(root, profile, EdgeColorEffectMode.RainbowEdges);
        }
        ApplySurfaceOpacityToRoot(root, profile);
        ApplyShapeInteractionState(root, profile);
    }

    /// <summary>
    /// Passes the standard-edge visibility and an edge presentation mode to every Rotatable4DObject
    /// under the root. The mode comes from the sanitized profile value, or from
    /// defaultEdgeVisibilityMode when there is no profile.
    /// </summary>
    private void ApplyEdgeVisibilityPresentationToRoot(GameObject root, bool visible, ShapeDialProfile profile)
    {
        if (root == null) return;

        EdgeVisibilityMode mode = profile != null
            ? SanitizeEdgeVisibilityMode(profile.edgeVisibilityMode)
            : defaultEdgeVisibilityMode;
        Rotatable4DObject[] lines = root.GetComponentsInChildren<Rotatable4DObject>(true);
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i] != null)
            {
                lines[i].SetEdgePresentation(visible, mode);
            }
        }
    }

    /// <summary>
    /// Reapplies edge colour and thickness to the primary shape and to each non-null wrapper, each
    /// with its own resolved profile. It then runs line-cache cleanup and refreshes grab proxy
    /// colliders, so thickness changes are followed by those updates. Colour comes before thickness
    /// for the same alpha reason as in ApplyVisualChannels.
    /// </summary>
    private void ApplyEdgeThicknessToLoadedShapes()
    {
        if (IsPrimaryShapeLoaded())
        {
            ShapeDialProfile primaryProfile = ResolveShapeDialProfile(primaryRotatable.gameObject, primaryShapeType);
            float primaryEdgeThickness = primaryProfile.edgeThicknessMultiplier;
            ApplyEdgeColorToRoot(primaryRotatable.gameObject, primaryProfile);
            ApplyEdgeThickness(primaryRotatable.gameObject, primaryEdgeThickness);
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            if (shapeWrappers[i] == null) continue;
            Shape4D.Shape4DType shapeType = ResolveShapeTypeForWrapper(shapeWrappers[i]);
            ShapeDialProfile profile = ResolveShapeDialProfile(shapeWrappers[i], shapeType);
            float edgeThickness = profile.edgeThicknessMultiplier;
            ApplyEdgeColorToRoot(shapeWrappers[i], profile);
            ApplyEdgeThickness(shapeWrappers[i], edgeThickness);
        }

        CleanupLineCaches();
        RefreshGrabProxyCollidersForLoadedShapes();
    }

    /// <summary>
    /// Scales standard edge widths from cached originals and fades edge materials as they get
    /// thinner. The thickness is clamped below at 0.02 and above at MaxVertexTrailLifetimeSeconds
    /// before use.
    /// </summary>
    private void ApplyEdgeThickness(GameObject root, float shapeEdgeThickness)
    {
        if (root == null) return;

        float multiplier = Mathf.Clamp(shapeEdgeThickness, 0.02f, MaxVertexTrailLifetimeSeconds);
        LineRenderer[] lineRenderers = root.GetComponentsInChildren<LineRenderer>(true);
        foreach (LineRenderer line in lineRenderers)
        {
            if (line == null) continue;
            // Overlay lines are skipped; their width is set per sample in
            // ConfigureRuntimeEdgeEffectLine.
            if (IsRuntimeEdgeEffectOverlayTransform(line.transform)) continue;

            // The first width seen for a line is kept as its base, so repeated calls do not
            // compound. For example, a base of 0.01 with multiplier 2 gives 0.02 on every call,
            // never 0.04.
            if (!baseLineWidths.ContainsKey(line))
            {
                baseLineWidths[line] = Mathf.Max(0.0005f, line.widthMultiplier);
            }

            float targetWidth = Mathf.Max(0.0005f, baseLineWidths[line] * multiplier);
            line.widthMultiplier = targetWidth;
        }

        // Opacity follows thickness on a linear scale. A multiplier of 0.02 gives an alpha scale
        // of 0.05; 0.51 gives alphaT 0.5 and a scale of 0.525; 1.0 or more gives 1.0, because
        // InverseLerp clamps at its ends.
        float alphaT = Mathf.InverseLerp(0.02f, 1.0f, multiplier);
        float targetAlphaScale = Mathf.Lerp(0.05f, 1.0f, alphaT);

        MeshRenderer[] meshRenderers = root.GetComponentsInChildren<MeshRenderer>(true);
        foreach (MeshRenderer meshRenderer in meshRenderers)
        {
            if (meshRenderer == null) continue;
            if (IsRuntimeEdgeEffectOverlayTransform(meshRenderer.transform)) continue;

            MeshFilter filter = meshRenderer.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            string name = meshRenderer.gameObject.name.ToLowerInvariant();
            bool isNamedEdge = name.Contains("edge") || name.Contains("line");
            bool isLineObject = IsLineMesh(mesh) || isNamedEdge;
            if (!isLineObject) continue;

            Material[] materials = meshRenderer.sharedMaterials;
            if (materials == null) continue;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null) continue;

                // The base colour is cached once per material, or overwritten by
                // ApplyEdgeColorToRoot. The alpha scale is therefore always applied to an unfaded
                // colour, and repeated calls do not keep darkening it. Materials with neither
                // colour property start from white.
                if (!baseEdgeMaterialColors.TryGetValue(material, out Color baseColor))
                {
                    baseColor = material.HasProperty("_BaseColor")
                        ? material.GetColor("_BaseColor")
                        : (material.HasProperty("_Color") ? material.color : Color.white);
                    baseEdgeMaterialColors[material] = baseColor;
                }

                Color color = baseColor;
                color.a = Mathf.Clamp01(baseColor.a * targetAlphaScale);
                // Both colour properties are written when present, so the result shows whichever
                // of them the shader reads.
                if (material.HasProperty("_Color"))
                {
                    material.color = color;
                }
                if (material.HasProperty("_BaseColor"))
                {
                    material.SetColor("_BaseColor", color);
                }
            }
        }
    }

    /// <summary>
    /// Colours the standard edges of one root and then refreshes the animated overlay and its
    /// visibility. Nothing happens without a profile.
    /// </summary>
    private void ApplyEdgeColorToRoot(GameObject root, ShapeDialProfile profile)
    {
        if (root == null || profile == null) return;

        var effectMode = ResolveEdgeColorEffectMode(profile);
        bool usesActualRuntimeEffect = UsesActualRuntimeEdgeEffect(effectMode);
        bool actualEdgeEffectsReady = IsActualRuntimeEdgeEffectEligible(root, profile, out _);
        // An animated mode that is not eligible (edges hidden, no edges, or over the edge budget)
        // falls back to Off, so the standard edges still get a static colour.
        EdgeColorEffectMode fallbackMode = usesActualRuntimeEffect && !actualEdgeEffectsReady
            ? EdgeColorEffectMode.Off
            : effectMode;
        float effectSpeed = ResolveColorCycleSpeedForRoot(root, profile);
        // The static colour is computed once. For modes other than Off, it is the effect colour
        // sampled at edge 0 of 1 with zero offset.
        Color staticColor = fallbackMode == EdgeColorEffectMode.Off
            ? EvaluateEdgeColor(profile)
            : EvaluateEdgeEffectColor(profile, fallbackMode, 0, 1, 0f, effectSpeed);
        bool usesPerEdgeVertexColors = UsesPerEdgeVertexColors(fallbackMode);

        ApplyBatchedEdgeRainbowColorsToRoot(root, profile, fallbackMode);

        LineRenderer[] lineRenderers = root.GetComponentsInChildren<LineRenderer>(true);
        for (int i = 0; i < lineRenderers.Length; i++)
        {
            LineRenderer line = lineRenderers[i];
            if (line == null) continue;
            if (IsRuntimeEdgeEffectOverlayTransform(line.transform)) continue;

            // In per-edge modes, each LineRenderer gets the effect colour for its position in the
            // array. The end colour uses a 0.18 offset, so every line shows a small gradient along
            // its length.
            if (usesPerEdgeVertexColors)
            {
                line.startColor = EvaluateEdgeEffectColor(
                    profile,
                    fallbackMode,
                    i,
                    Mathf.Max(1, lineRenderers.Length),
                    0f,
                    effectSpeed);
                line.endColor = EvaluateEdgeEffectColor(
                    profile,
                    fallbackMode,
                    i,
                    Mathf.Max(1, lineRenderers.Length),
                    0.18f,
                    effectSpeed);
            }
            else
            {
                line.startColor = staticColor;
                line.endColor = staticColor;
            }
        }

        MeshRenderer[] meshRenderers = root.GetComponentsInChildren<MeshRenderer>(true);
        // The mesh renderer's array index serves as the edge index for effect colours, so non-edge
        // renderers in the array still take up index slots.
        for (int meshIndex = 0; meshIndex < meshRenderers.Length; meshIndex++)
        {
            MeshRenderer meshRenderer = meshRenderers[meshIndex];
            if (meshRenderer == null) continue;
            if (IsRuntimeEdgeEffectOverlayTransform(meshRenderer.transform)) continue;

            MeshFilter filter = meshRenderer.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            string name = meshRenderer.gameObject.name.ToLowerInvariant();
            bool isNamedEdge = name.Contains("edge") || name.Contains("line");
            bool isLineObject = IsLineMesh(mesh) || isNamedEdge;
            if (!isLineObject) continue;

            // Vertex colours can only be written to real line-topology meshes. Objects that are
            // edges only by name get their colour through the material.
            bool applyVertexColors = usesPerEdgeVertexColors && IsLineMesh(mesh);
            if (applyVertexColors)
            {
                ApplyEffectEdgeColorsToLineMesh(
                    mesh,
                    profile,
                    fallbackMode,
                    meshIndex,
                    Mathf.Max(1, meshRenderers.Length),
                    effectSpeed);
            }
            else if (IsLineMesh(mesh))
            {
                ApplySolidEdgeColorsToLineMesh(mesh);
            }

            Material[] materials = meshRenderer.sharedMaterials;
            if (materials == null) continue;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null) continue;
                ConfigureEdgeOverlayMaterial(material);

                // With vertex colours active the material is set to white, leaving the per-vertex
                // colours to carry the effect. Rainbow mode tints each edge renderer by its index;
                // other modes use the static colour.
                Color materialColor = applyVertexColors
                    ? Color.white
                    : (fallbackMode == EdgeColorEffectMode.RainbowEdges
                        ? EvaluateEdgeEffectColor(
                            profile,
                            fallbackMode,
                            meshIndex,
                            Mathf.Max(1, meshRenderers.Length),
                            0f,
                            effectSpeed)
                        : staticColor);
                // Writing the base-colour cache here means the next ApplyEdgeThickness fades this
                // new colour and not a stale one.
                baseEdgeMaterialColors[material] = materialColor;
                ApplyMaterialColor(material, materialColor);
            }
        }

        // The overlay receives the requested mode, not the fallback; it checks eligibility itself
        // and removes itself when the mode cannot run.
        ApplyRuntimeEdgeEffectOverlay(root, profile, effectMode, effectSpeed);
        ApplyActualEdgeEffectVisibilityState(root, profile);
    }

    /// <summary>
    /// Lists the five modes drawn by the separate overlay lines rather than by recolouring existing
    /// edges.
    /// </summary>
    private static bool UsesActualRuntimeEdgeEffect(EdgeColorEffectMode effectMode)
    {
        return effectMode == EdgeColorEffectMode.SolidStrobe
            || effectMode == EdgeColorEffectMode.PrismaticStrobe
            || effectMode == EdgeColorEffectMode.Electric
            || effectMode == EdgeColorEffectMode.Plasma
            || effectMode == EdgeColorEffectMode.EnergyBeam;
    }

    /// <summary>
    /// A root is eligible only with a profile, profile edges on, one of the overlay modes, and a
    /// source-edge count from 1 up to the budget. The budget is never below 8; with
    /// maxActualRuntimeEdgeEffectSourceEdges at 3, a shape with 8 edges still qualifies.
    /// sourceEdgeCount stays 0 whenever the check fails before counting.
    /// </summary>
    private bool IsActualRuntimeEdgeEffectEligible(
        GameObject root,
        ShapeDialProfile profile,
        out int sourceEdgeCount)
    {
        sourceEdgeCount = 0;
        if (root == null || profile == null || !profile.edgesVisible) return false;

        EdgeColorEffectMode effectMode = ResolveEdgeColorEffectMode(profile);
        if (!UsesActualRuntimeEdgeEffect(effectMode)) return false;

        sourceEdgeCount = ResolveActualRuntimeEdgeEffectSourceEdgeCount(root);
        int budget = Mathf.Max(8, maxActualRuntimeEdgeEffectSourceEdges);
        return sourceEdgeCount > 0 && sourceEdgeCount <= budget;
    }

    /// <summary>
    /// Counts edge segments by the same source priority that sampling uses. Projected rotatable
    /// segments come first; only when they total zero are LineRenderer and line-mesh segments
    /// summed together.
    /// </summary>
    private int ResolveActualRuntimeEdgeEffectSourceEdgeCount(GameObject root)
    {
        if (root == null) return 0;

        int count = 0;
        Rotatable4DObject[] rotatables = root.GetComponentsInChildren<Rotatable4DObject>(true);
        for (int i = 0; i < rotatables.Length; i++)
        {
            if (rotatables[i] == null) continue;
            count += Mathf.Max(0, rotatables[i].CountProjectedEdgeSegments());
        }
        if (count > 0) return count;

        LineRenderer[] lines = root.GetComponentsInChildren<LineRenderer>(true);
        for (int i = 0; i < lines.Length; i++)
        {
            LineRenderer line = lines[i];
            if (line == null || IsRuntimeEdgeEffectOverlayTransform(line.transform)) continue;
            // A polyline with N points has N-1 segments; for example, 5 positions count as 4
            // edges, and 0 or 1 position counts as none.
            count += Mathf.Max(0, line.positionCount - 1);
        }

        MeshFilter[] meshFilters = root.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < meshFilters.Length; i++)
        {
            MeshFilter filter = meshFilters[i];
            if (filter == null || filter.sharedMesh == null || IsRuntimeEdgeEffectOverlayTransform(filter.transform)) continue;

            Mesh mesh = filter.sharedMesh;
            for (int subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
            {
                if (mesh.GetTopology(subMesh) == MeshTopology.Lines)
                {
                    // Line topology uses two indices per segment, so 12 indices count as 6 edges.
                    count += (int)mesh.GetIndexCount(subMesh) / 2;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Sets visibility for standard edge renderers and overlay renderers only, leaving faces and
    /// vertices untouched. It uses the same split as ApplyVisualChannels but reads
    /// profile.edgesVisible directly, since a profile is required here.
    /// </summary>
    private void ApplyActualEdgeEffectVisibilityState(GameObject root, ShapeDialProfile profile)
    {
        if (root == null || profile == null) return;

        bool shapeVisible = ShouldShapeBeVisible(root, profile);
        bool profileEdgesVisible = profile.edgesVisible;
        bool actualEdgeEffectEligible = IsActualRuntimeEdgeEffectEligible(root, profile, out _);
        bool standardEdgesVisible = shapeVisible && profileEdgesVisible && !actualEdgeEffectEligible;
        bool actualEdgeEffectsVisible = shapeVisible && profileEdgesVisible && actualEdgeEffectEligible;

        LineRenderer[] lineRenderers = root.GetComponentsInChildren<LineRenderer>(true);
        for (int i = 0; i < lineRenderers.Length; i++)
        {
            LineRenderer line = lineRenderers[i];
            if (line == null) continue;
            line.enabled = IsRuntimeEdgeEffectOverlayTransform(line.transform)
                ? actualEdgeEffectsVisible
                : standardEdgesVisible;
        }

        MeshRenderer[] meshRenderers = root.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < meshRenderers.Length; i++)
        {
            MeshRenderer meshRenderer = meshRenderers[i];
            if (meshRenderer == null) continue;

            MeshFilter filter = meshRenderer.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            string name = meshRenderer.gameObject.name.ToLowerInvariant();
            bool isLineObject = IsLineMesh(mesh) || name.Contains("edge") || name.Contains("line");
            bool isOverlay = IsRuntimeEdgeEffectOverlayTransform(meshRenderer.transform);
            // Mesh renderers that are neither edges nor overlay pieces keep their current state.
            if (!isLineObject && !isOverlay) continue;

            meshRenderer.enabled = isOverlay
                ? actualEdgeEffectsVisible
                : standardEdgesVisible;
        }

        ApplyEdgeVisibilityPresentationToRoot(root, standardEdgesVisible, profile);
    }

    /// <summary>
    /// Builds or updates the additive overlay for one root. The overlay is destroyed whenever the
    /// root is ineligible or yields no usable segments, so stale effect lines never linger.
    /// </summary>
    private void ApplyRuntimeEdgeEffectOverlay(
        GameObject root,
        ShapeDialProfile profile,
        EdgeColorEffectMode effectMode,
        float effectSpeed)
    {
        if (root == null || profile == null) return;

        if (!IsActualRuntimeEdgeEffectEligible(root, profile, out _))
        {
            DestroyRuntimeEdgeEffectOverlay(root);
            return;
        }

        List<EdgeEffectSample> samples = CollectRuntimeEdgeEffectSamples(
            root,
            Mathf.Max(8, maxRuntimeEdgeEffectOverlayEdges));
        if (samples.Count == 0)
        {
            DestroyRuntimeEdgeEffectOverlay(root);
            return;
        }

        EdgeEffectOverlayState state = GetOrCreateRuntimeEdgeEffectOverlay(root);
        int linesPerSample = ResolveRuntimeEdgeEffectLineCount(effectMode);
        // EnergyBeam uses two lines per sample and other modes one, so 30 samples need 60 lines in
        // EnergyBeam and 30 otherwise.
        int requiredLineCount = samples.Count * linesPerSample;
        EnsureRuntimeEdgeEffectLineCount(state, requiredLineCount);

        float safeSpeed = ClampColorCycleSpeed(effectSpeed);
        for (int sampleIndex = 0; sampleIndex < samples.Count; sampleIndex++)
        {
            int lineIndex = sampleIndex * linesPerSample;
            ConfigureRuntimeEdgeEffectLine(
                state.lines[lineIndex],
                samples[sampleIndex],
                profile,
                effectMode,
                sampleIndex,
                0,
                safeSpeed);

            if (linesPerSample > 1)
            {
                ConfigureRuntimeEdgeEffectLine(
                    state.lines[lineIndex + 1],
                    samples[sampleIndex],
                    profile,
                    effectMode,
                    sampleIndex,
                    1,
                    safeSpeed);
            }
        }
    }

    private static int ResolveRuntimeEdgeEffectLineCount(EdgeColorEffectMode effectMode)
    {
        return effectMode == EdgeColorEffectMode.EnergyBeam ? 2 : 1;
    }

    /// <summary>
    /// Returns the cached overlay for the root, or builds a new container and material when there
    /// is none or the cached container has been destroyed. The container is parented with
    /// SetParent(false) and starts with an identity local transform, so it shares the root's local
    /// space, the space the samples are collected in.
    /// </summary>
    private EdgeEffectOverlayState GetOrCreateRuntimeEdgeEffectOverlay(GameObject root)
    {
        if (edgeEffectOverlayStates.TryGetValue(root, out EdgeEffectOverlayState existing)
            && existing != null
            && existing.container != null)
        {
            return existing;
        }

        EdgeEffectOverlayState state = new EdgeEffectOverlayState();
        state.container = new GameObject(RuntimeEdgeEffectOverlayName);
        // DontSave keeps these runtime objects out of saved scenes.
        state.container.hideFlags = HideFlags.DontSave;
        state.container.transform.SetParent(root.transform, false);
        state.material = CreateRuntimeEdgeEffectOverlayMaterial();
        edgeEffectOverlayStates[root] = state;
        return state;
    }

    private void EnsureRuntimeEdgeEffectLineCount(EdgeEffectOverlayState state, int requiredLineCount)
    {
        if (state == null || state.container == null) return;

        while (state.lines.Count < requiredLineCount)
        {
            state.lines.Add(CreateRuntimeEdgeEffectLine(
                state.container.transform,
                state.material,
                state.lines.Count));
        }

        for (int i = 0; i < state.lines.Count; i++)
        {
            LineRenderer line = state.lines[i];
            if (line == null) continue;
            line.gameObject.SetActive(i < requiredLineCount);
        }
    }

    /// <summary>
    /// Creates one overlay line under the container with the shared overlay material. Local-space
    /// positions keep it aligned with the root-space samples. The index is zero-padded to three
    /// digits, so index 7 becomes "EffectLine_007".
    /// </summary>
    private LineRenderer CreateRuntimeEdgeEffectLine(Transform parent, Material material, int index)
    {
        GameObject lineObject = new GameObject($"EffectLine_{index:000}");
        lineObject.hideFlags = HideFlags.DontSave;
        lineObject.transform.SetParent(parent, false);

        LineRenderer line = lineObject.AddComponent<LineRenderer>();
        line.useWorldSpace = false;
        line.sharedMaterial = material;
        line.alignment = LineAlignment.View;
        line.textureMode = LineTextureMode.Stretch;
        line.numCapVertices = 5;
        line.numCornerVertices = 4;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.generateLightingData = false;
        // A high sorting order keeps the effect lines drawn over the ordinary edges where sorting
        // applies.
        line.sortingOrder = 240;
        return line;
    }

    /// <summary>
    /// Builds the single material shared by all of a root's overlay lines from a list of candidate
    /// shader names. It starts white and is then switched to additive blending.
    /// </summary>
    private Material CreateRuntimeEdgeEffectOverlayMaterial()
    {
        Shader shader = FindRuntimeShader(
            "Sprites/Default",
            "Universal Render Pipeline/Particles/Unlit",
            "Universal Render Pipeline/Unlit",
            "Unlit/Color",
            "Standard");
        Material material = new Material(shader);
        material.hideFlags = HideFlags.DontSave;
        material.name = "Runtime Edge Effect Additive";
        ApplyMaterialColor(material, Color.white);

        ConfigureAdditiveOverlayMaterial(material);
        return material;
    }

    /// <summary>
    /// Sets additive blending (source alpha added onto the destination), turns off depth writes and
    /// culling, and places the material in the transparent render range. Each property is set only
    /// if the shader has it, so the same code works across the candidate shaders.
    /// </summary>
    private static void ConfigureAdditiveOverlayMaterial(Material material)
    {
        if (material == null) return;

        if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
        if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 1f);
        if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
        if (material.HasProperty("_SrcBlend"))
        {
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        }
        if (material.HasProperty("_DstBlend"))
        {
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        }
        if (material.HasProperty("_Cull"))
        {
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        }
        material.DisableKeyword("_ALPHATEST_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = 3180;
    }

    /// <summary>
    /// Gathers root-space edge segments, preferring projected rotatable segments and falling back
    /// to LineRenderers plus line meshes only when there are none. When there are more than the
    /// budget allows, it picks evenly spaced ones: 25 samples with a budget of 10 give step 2.5 and
    /// indices 0, 2, 5, 7, 10, 12, 15, 17, 20, 22.
    /// </summary>
    private List<EdgeEffectSample> CollectRuntimeEdgeEffectSamples(GameObject root, int budget)
    {
        List<EdgeEffectSample> samples = new List<EdgeEffectSample>(budget);
        if (root == null) return samples;

        CollectRotatableProjectedEdgeEffectSamples(root, samples);
        if (samples.Count == 0)
        {
            CollectLineRendererEffectSamples(root, samples);
            CollectLineMeshEffectSamples(root, samples);
        }

        if (samples.Count <= budget) return samples;

        List<EdgeEffectSample> budgeted = new List<EdgeEffectSample>(budget);
        float step = (float)samples.Count / budget;
        for (int i = 0; i < budget; i++)
        {
            int source = Mathf.Clamp(Mathf.FloorToInt(i * step), 0, samples.Count - 1);
            budgeted.Add(samples[source]);
        }

        return budgeted;
    }

    /// <summary>
    /// Runtime energy edges should use the rotated projected segment positions,
    /// not the base LineRenderer/source mesh geometry.
    /// </summary>
    private void CollectRotatableProjectedEdgeEffectSamples(
        GameObject root,
        List<EdgeEffectSample> samples)
    {
        if (root == null || samples == null) return;

        Rotatable4DObject[] rotatables = root.GetComponentsInChildren<Rotatable4DObject>(true);
        List<Vector3> starts = new List<Vector3>();
        List<Vector3> ends = new List<Vector3>();

        for (int objectIndex = 0; objectIndex < rotatables.Length; objectIndex++)
        {
            Rotatable4DObject rotatable = rotatables[objectIndex];
            if (rotatable == null) continue;

            starts.Clear();
            ends.Clear();
            int count = rotatable.CopyProjectedEdgeSegments(starts, ends);
            if (count <= 0) continue;

            // Converts each rotatable's local coordinates into root-local space, the space the
            // overlay container uses.
            Matrix4x4 rootLocalFromRotatableLocal =
                root.transform.worldToLocalMatrix * rotatable.transform.localToWorldMatrix;

            // Only complete start and end pairs are used if the two lists differ in length.
            int pairCount = Mathf.Min(starts.Count, ends.Count);
            for (int i = 0; i < pairCount; i++)
            {
                Vector3 a = rootLocalFromRotatableLocal.MultiplyPoint3x4(starts[i]);
                Vector3 b = rootLocalFromRotatableLocal.MultiplyPoint3x4(ends[i]);
                // Spacing seeds by 1009 per object gives edges of different objects distinct
                // effect phases.
                AddRuntimeEdgeEffectSample(samples, a, b, (objectIndex * 1009) + i);
            }
        }
    }

    /// <summary>
    /// Splits each LineRenderer with at least two points into consecutive segments in root space.
    /// The overlay's own lines are skipped so the effect does not sample itself.
    /// </summary>
    private void CollectLineRendererEffectSamples(GameObject root, List<EdgeEffectSample> samples)
    {
        LineRenderer[] lines = root.GetComponentsInChildren<LineRenderer>(true);
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            LineRenderer line = lines[lineIndex];
            if (line == null || line.positionCount < 2) continue;
            if (IsRuntimeEdgeEffectOverlayTransform(line.transform)) continue;

            int count = line.positionCount;
            Vector3[] positions = new Vector3[count];
            line.GetPositions(positions);

            for (int i = 0; i < count - 1; i++)
            {
                Vector3 a = ResolveLineRendererPointInRootSpace(root.transform, line, positions[i]);
                Vector3 b = ResolveLineRendererPointInRootSpace(root.transform, line, positions[i + 1]);
                AddRuntimeEdgeEffectSample(samples, a, b, lineIndex * 173 + i);
            }
        }
    }

    /// <summary>
    /// Reads line-topology submeshes as index pairs and moves each pair into root space. Triangle
    /// submeshes are ignored, and pairs with an out-of-range index are dropped. An odd trailing
    /// index is left unused.
    /// </summary>
    private void CollectLineMeshEffectSamples(GameObject root, List<EdgeEffectSample> samples)
    {
        MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
        for (int filterIndex = 0; filterIndex < filters.Length; filterIndex++)
        {
            MeshFilter filter = filters[filterIndex];
            if (filter == null || filter.sharedMesh == null) continue;
            if (IsRuntimeEdgeEffectOverlayTransform(filter.transform)) continue;

            Mesh mesh = filter.sharedMesh;
            Matrix4x4 rootLocalFromMeshLocal = root.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            Vector3[] vertices = mesh.vertices;

            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                if (mesh.GetTopology(sub) != MeshTopology.Lines) continue;
                int[] indices = mesh.GetIndices(sub);
                for (int i = 0; i + 1 < indices.Length; i += 2)
                {
                    int a = indices[i];
                    int b = indices[i + 1];
                    if (a < 0 || b < 0 || a >= vertices.Length || b >= vertices.Length) continue;

                    Vector3 start = rootLocalFromMeshLocal.MultiplyPoint3x4(vertices[a]);
                    Vector3 end = rootLocalFromMeshLocal.MultiplyPoint3x4(vertices[b]);
                    AddRuntimeEdgeEffectSample(samples, start, end, filterIndex * 997 + sub + i);
                }
            }
        }
    }

    /// <summary>
    /// LineRenderer positions are either already in world space or local to the line, depending on
    /// useWorldSpace. Both cases go through world space and into the root's local frame.
    /// </summary>
    private static Vector3 ResolveLineRendererPointInRootSpace(
        Transform root,
        LineRenderer line,
        Vector3 position)
    {
        Vector3 world = line.useWorldSpace
            ? position
            : line.transform.TransformPoint(position);
        return root.InverseTransformPoint(world);
    }

    private static void AddRuntimeEdgeEffectSample(
        List<EdgeEffectSample> samples,
        Vector3 a,
        Vector3 b,
        int seed)
    {
        // Segments with squared length under 1e-6, shorter than 0.001 units, are dropped as
        // degenerate.
        Vector3 delta = a - b;
        if (delta.sqrMagnitude < 1e-6f) return;

        samples.Add(new EdgeEffectSample
        {
            a = a,
            b = b,
            seed = seed * 0.037f
        });
    }

    /// <summary>
    /// Works out a width and opacity for one overlay line and hands it to the mode-specific
    /// builder. Any mode outside the five overlay modes clears the line's positions.
    /// </summary>
    private void ConfigureRuntimeEdgeEffectLine(
        LineRenderer line,
        EdgeEffectSample sample,
        ShapeDialProfile profile,
        EdgeColorEffectMode mode,
        int sampleIndex,
        int layer,
        float speed)
    {
        if (line == null) return;

        float ambientOpacity = Mathf.Clamp01(profile != null ? profile.ambientOpacity : 1f);
        // Uses the same thickness clamp as ApplyEdgeThickness, so overlay and standard edges react
        // alike to the thickness dial.
        float edgeThickness = Mathf.Clamp(
            profile != null ? profile.edgeThicknessMultiplier : 1f,
            0.02f,
            MaxVertexTrailLifetimeSeconds);
        // Width grows with segment length at 0.018 per unit, held between 0.006 and 0.045. It is
        // then scaled by thickness and by the overlay width multiplier, which has a floor of 0.4.
        // For example, a length of 1 gives 0.018, a length of 3 gives 0.054 clamped to 0.045, and
        // a length of 0.1 gives 0.006 if the tolerance floor is lower.
        float baseWidth = Mathf.Clamp(
            Mathf.Max(BatchedLineThicknessTolerance, sample.Length) * 0.018f,
            0.006f,
            0.045f) * edgeThickness * Mathf.Max(0.4f, runtimeEdgeEffectOverlayWidthMultiplier);

        switch (mode)
        {
            // The strobe modes draw at 1.75 times the base width, Electric at 1.08 and Plasma at
            // 1.05. EnergyBeam uses the base width and also receives the layer index to draw its
            // two lines.
            case EdgeColorEffectMode.SolidStrobe:
                ConfigureSolidStrobeEdgeLine(
                    line, sample, profile, speed, baseWidth * 1.75f, ambientOpacity);
                break;

            case EdgeColorEffectMode.PrismaticStrobe:
                ConfigurePrismaticStrobeEdgeLine(
                    line, sample, profile, sampleIndex, speed, baseWidth * 1.75f, ambientOpacity);
                break;

            case EdgeColorEffectMode.Electric:
                ConfigureElectricEdgeArc(
                    line, sample, sampleIndex, speed, baseWidth * 1.08f, ambientOpacity);
                break;

            case EdgeColorEffectMode.Plasma:
                ConfigurePlasmaEdgeRibbon(
                    line, sample, sampleIndex, speed, baseWidth * 1.05f, ambientOpacity);
                break;

            case EdgeColorEffectMode.EnergyBeam:
                ConfigureEnergyBeamLine(
                    line, sample, sampleIndex, layer, speed, baseWidth, ambientOpacity);
                break;

            default:
                line.positionCount = 0;
                break;
        }
    }
}
