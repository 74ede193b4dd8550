/*
 * Routes the shared rotation input to the selected shape, sets each shape's visibility and
 * collider state, prepares topological generator shapes, builds runtime materials, caps how many
 * shapes stay loaded and places new shapes in view. UpdateInputRouting points the rotation input
 * at the current shape's controller, or at nothing when that shape is not interactable.
 * activeWrapper and activeExternalRotationController are read by routing and cleared by
 * EnforceMultiShapeLimitBeforeAdd when their shape is removed. Collider, line-width and
 * edge-colour caches are keyed by Unity objects, so the Cleanup methods drop entries whose objects
 * were destroyed. Placement helpers fall back to a fixed layout in this manager's local space
 * whenever no placement camera resolves.
 */
using System.Collections.Generic;
using Shape4D;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    // Input routing: the rotation input and hand controllers follow the selected shape's controller.

    public Rotatable4DController GetCurrentInputController()
    {
        GameObject current = GetCurrentShape();
        if (current == null)
        {
            return null;
        }

        // The active wrapper uses the controller resolved from its content; every other shape uses
        // the primary controller, and with no selection there is no target.
        return current == activeWrapper ? activeExternalRotationController : primaryRotationController;
    }

    private void UpdateInputRouting()
    {
        // The ensure step can still leave no input component, and then routing is skipped
        // entirely.
        EnsurePrimaryRotationInputHasActiveHost();
        if (primaryRotationInput == null)
        {
            return;
        }

        GameObject current = GetCurrentShape();
        // Both links are refreshed on every call; a missing or non-interactable shape gets a null
        // target, so input stops rotating it instead of keeping the previous controller.
        primaryRotationInput.geometryManager = this;
        primaryRotationInput.targetController = current != null && IsShapeInteractable(current)
            ? GetCurrentInputController()
            : null;
    }

    private Rotatable4DController ResolveExternalRotationController(GameObject shapeRoot)
    {
        if (shapeRoot == null)
        {
            return null;
        }

        // The true argument also searches inactive children, so a controller on a hidden part is
        // reused rather than duplicated.
        Rotatable4DController controller = shapeRoot.GetComponentInChildren<Rotatable4DController>(true);
        if (controller != null)
        {
            return controller;
        }

        Rotatable4DObject rotatable = shapeRoot.GetComponentInChildren<Rotatable4DObject>(true);
        if (rotatable == null)
        {
            return null;
        }

        // With only a Rotatable4DObject present, a controller is added beside it and wired to it;
        // it lies inside shapeRoot, so later calls find it in the first lookup and controllers do
        // not stack up.
        controller = rotatable.gameObject.AddComponent<Rotatable4DController>();
        controller.rotatableTarget = rotatable;
        return controller;
    }

    // Visibility and interaction state

    private bool ShouldShapeBeVisible(GameObject shapeRoot, ShapeDialProfile profile)
    {
        // A hidden profile wins over everything, solo membership included.
        if (shapeRoot == null || (profile != null && profile.hidden))
        {
            return false;
        }

        // An empty solo set means nothing is soloed, so every non-hidden shape shows.
        if (soloShapeRuntimeIds.Count == 0)
        {
            return true;
        }

        // Once any shape is soloed, only shapes whose positive runtime id is in the set show; e.g.
        // solo set {3, 7}: id 7 shows, id 5 and id 0 do not.
        int runtimeId = GetShapeRuntimeId(shapeRoot);
        return runtimeId > 0 && soloShapeRuntimeIds.Contains(runtimeId);
    }

    private void ApplyShapeInteractionState(GameObject shapeRoot, ShapeDialProfile profile)
    {
        if (shapeRoot == null)
        {
            return;
        }

        // A missing profile means fully interactable with vertices shown; otherwise a locked
        // shape, or one hidden by the solo and hidden rules, loses all its colliders.
        bool interactable = profile == null || (!profile.locked && ShouldShapeBeVisible(shapeRoot, profile));
        bool verticesShown = profile == null || profile.verticesVisible;
        // Inactive children are included so colliders on hidden parts get the right state too.
        Collider[] colliders = shapeRoot.GetComponentsInChildren<Collider>(true);
        int vertexColliderCount = 0;
        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] != null && IsVertexVisualObject(colliders[i].gameObject, shapeRoot))
            {
                vertexColliderCount++;
            }
        }

        // Dense mode needs the option on and a count strictly above the limit; e.g. limit 256 with
        // 600 vertex colliders turns every vertex collider off while edge and face colliders keep
        // their base state.
        bool denseVertices = disableDenseVertexGrabColliders && vertexColliderCount > maxInteractiveVertexGrabColliders;
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider collider = colliders[i];
            if (collider == null)
            {
                continue;
            }

            // The first state seen for each collider is kept as its base, so the value written
            // below is never mistaken for the original; without it a collider turned off here
            // could never come back on. CleanupColliderStateCache drops entries for destroyed
            // colliders.
            if (!baseColliderEnabledStates.TryGetValue(collider, out bool baseEnabled))
            {
                baseEnabled = collider.enabled;
                baseColliderEnabledStates[collider] = baseEnabled;
            }

            bool enable = interactable && baseEnabled;
            // Vertex colliders need more than interactability: they also stay off when vertices
            // are dense, or when hidden vertices are set to be ungrabbable and this profile hides
            // vertices.
            if (enable && IsVertexVisualObject(collider.gameObject, shapeRoot))
            {
                enable = !denseVertices && !(disableHiddenVertexGrabColliders && !verticesShown);
            }

            collider.enabled = enable;
        }
    }

    private void EnsureTopologicalShapeGenerated(GameObject shapeRoot)
    {
        if (shapeRoot == null)
        {
            return;
        }

        // All four generator types are covered, and inactive children are included so generators
        // in hidden parts are reached too.
        foreach (TwistorGenerator twistor in shapeRoot.GetComponentsInChildren<TwistorGenerator>(true))
        {
            twistor.EnsureGenerated();
        }

        foreach (HopfFibrationGenerator hopf in shapeRoot.GetComponentsInChildren<HopfFibrationGenerator>(true))
        {
            hopf.EnsureGenerated();
        }

        foreach (CliffordTorusGenerator clifford in shapeRoot.GetComponentsInChildren<CliffordTorusGenerator>(true))
        {
            clifford.EnsureGenerated();
        }

        foreach (KleinBottleGenerator klein in shapeRoot.GetComponentsInChildren<KleinBottleGenerator>(true))
        {
            klein.EnsureGenerated();
        }
    }

    private void ConfigureTopologicalShapeDefaults(GameObject instance, Shape4D.Shape4DType shape)
    {
        // Shapes on any other geometry route are left untouched.
        if (instance == null || ShapeModelFactory4D.GetRuntimeGeometryRoute(shape) != ShapeGeometryRoute4D.GameObjectGenerator)
        {
            return;
        }

        // Combined with &=, this can only switch motion off: when false every rotation and flow
        // flag keeps its prefab value, when true each becomes false.
        bool stopMotion = disableTopologicalAutoRotationByDefault;
        foreach (TwistorGenerator twistor in instance.GetComponentsInChildren<TwistorGenerator>(true))
        {
            twistor.enableRotation &= !stopMotion;
            twistor.enableFlowMotion &= !stopMotion;
            // Materials are filled in only where none is assigned, so materials set on the prefab
            // are kept; the same rule holds for every generator below.
            if (twistor.lineMaterial == null)
            {
                twistor.lineMaterial = CreateRuntimeLineMaterial(defaultTopologicalLineColor);
            }
        }

        foreach (HopfFibrationGenerator hopf in instance.GetComponentsInChildren<HopfFibrationGenerator>(true))
        {
            hopf.enableRotation &= !stopMotion;
            hopf.enableFlowMotion &= !stopMotion;
            if (hopf.fiberMaterial == null)
            {
                hopf.fiberMaterial = CreateRuntimeLineMaterial(defaultTopologicalLineColor);
            }
        }

        foreach (CliffordTorusGenerator clifford in instance.GetComponentsInChildren<CliffordTorusGenerator>(true))
        {
            clifford.enableRotation &= !stopMotion;
            clifford.enableFlowMotion &= !stopMotion;
            if (clifford.torusMaterial == null)
            {
                clifford.torusMaterial = CreateRuntimeLineMaterial(defaultTopologicalLineColor);
            }
            if (clifford.surfaceMaterial == null)
            {
                clifford.surfaceMaterial = CreateRuntimeSurfaceMaterial(defaultTopologicalSurfaceColor);
            }
        }

        foreach (KleinBottleGenerator klein in instance.GetComponentsInChildren<KleinBottleGenerator>(true))
        {
            // Klein bottles name their rotation flag rotate, but it gets the same treatment.
            klein.rotate &= !stopMotion;
            klein.enableFlowMotion &= !stopMotion;
            if (klein.lineMaterial == null)
            {
                klein.lineMaterial = CreateRuntimeLineMaterial(defaultTopologicalLineColor);
            }
            if (klein.surfaceMaterial == null)
            {
                klein.surfaceMaterial = CreateRuntimeSurfaceMaterial(defaultTopologicalSurfaceColor);
            }
        }
    }

    // Runtime materials, shared with the shape generators

    private static bool IsLineMesh(Mesh mesh) => HyperbolicTransformManager.IsLineMesh(mesh);

    private static void ApplyMaterialColor(Material material, Color color) => CliffordTorusGenerator.ApplyMaterialColor(material, color);

    private static void ConfigureSurfaceMaterial(Material material, bool transparent) => CliffordTorusGenerator.ConfigureSurfaceMaterial(material, transparent);

    private static Shader FindRuntimeShader(params string[] shaderNames) => CliffordTorusGenerator.ResolveShader(shaderNames);

    private static Material CreateRuntimeSurfaceMaterial(Color color)
    {
        Material material = FunctionSurfaceGrapher.CreateRuntimeSurfaceMaterial(color);
        // Alpha below 0.999 counts as transparent; e.g. alpha 0.35 gives a transparent surface,
        // alpha 1 an opaque one.
        ConfigureSurfaceMaterial(material, color.a < 0.999f);
        return material;
    }

    private static Material CreateRuntimeLineMaterial(Color color)
    {
        // Four candidate shader names are handed to the shared resolver.
        Material material = new Material(FindRuntimeShader("Sprites/Default", "Universal Render Pipeline/Unlit", "Unlit/Color", "Standard"));
        material.name = "Runtime Topological Line";
        ApplyMaterialColor(material, color);
        // Culling is turned off so both sides of the geometry draw; shaders without a _Cull
        // property are left as they are.
        if (material.HasProperty("_Cull"))
        {
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        }
        return material;
    }

    private static void ConfigureEdgeOverlayMaterial(Material material)
    {
        if (material == null) return;

        // Each property is written only when the shader has it, so one call serves different
        // shaders; together the settings give standard alpha blending without depth writes, drawn
        // in queue 3100 after materials in lower queues.
        if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
        if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
        if (material.HasProperty("_SrcBlend"))
        {
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        }
        if (material.HasProperty("_DstBlend"))
        {
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        }
        if (material.HasProperty("_Cull"))
        {
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        }
        material.EnableKeyword("_ALPHABLEND_ON");
        material.renderQueue = 3100;
    }

    private static Color EvaluateLabelColor(ShapeDialProfile profile)
    {
        if (profile == null)
        {
            // Without a profile, labels get a fixed warm off-white.
            return new Color(0.96f, 0.94f, 0.86f, 1f);
        }

        // Hue wraps into 0..1, so e.g. 1.25 and 0.25 give the same colour.
        Color chromatic = Color.HSVToRGB(Mathf.Repeat(profile.labelHue, 1f), 0.8f, 1f);
        float grayscale = Mathf.Clamp01(profile.labelGrayscale);
        // Grayscale sets both the gray level and how far to blend toward it; e.g. 0.5 gives gray
        // 0.58 and a colour halfway between the saturated hue and that gray, while 1 gives plain
        // gray 0.98.
        float gray = Mathf.Lerp(0.18f, 0.98f, grayscale);
        Color color = Color.Lerp(chromatic, new Color(gray, gray, gray, 1f), grayscale);
        // Alpha comes from ambient opacity, clamped to 0..1.
        color.a = Mathf.Clamp01(profile.ambientOpacity);
        return color;
    }

    private static void DestroyRuntimeObject(Object target) => CreatorExportController.DestroyForCurrentMode(target);

    private void CleanupLineCaches()
    {
        RemoveDestroyedKeys(baseLineWidths);
        RemoveDestroyedKeys(baseEdgeMaterialColors);
    }

    private void CleanupColliderStateCache()
    {
        RemoveDestroyedKeys(baseColliderEnabledStates);
    }

    private static void RemoveDestroyedKeys<TKey, TValue>(Dictionary<TKey, TValue> cache) where TKey : Object
    {
        // Unity's overloaded == reports destroyed objects as null, which is how stale keys are
        // found; they are gathered first because removing from a dictionary while enumerating it
        // throws, and the list is allocated only when something must go.
        List<TKey> missing = null;
        foreach (KeyValuePair<TKey, TValue> pair in cache)
        {
            if (pair.Key == null)
            {
                missing ??= new List<TKey>();
                missing.Add(pair.Key);
            }
        }

        if (missing == null)
        {
            return;
        }

        for (int i = 0; i < missing.Count; i++)
        {
            cache.Remove(missing[i]);
        }
    }

    // Loading: models, names, messages and the object limit

    private static ShapeModel4D CloneShapeModel(ShapeModel4D model)
    {
        // Null stays null; otherwise a new model instance is built over the source's vertices,
        // edges, faces and cells.
        return model == null ? null : new ShapeModel4D(model.Vertices, model.EdgePairs, model.FacePolygons, model.Cells);
    }

    private static string FormatShapeStatusName(Shape4D.Shape4DType shape)
    {
        return ShapeCatalog.GetDisplayName(shape);
    }

    private void PublishShapeBuildStartedMessage(Shape4D.Shape4DType shape)
    {
        GameEventBus.PublishMessage("Building " + FormatShapeStatusName(shape) + "...");
    }

    private void PublishShapeLoadedMessage(Shape4D.Shape4DType shape)
    {
        int loadedCount = GetLoadedShapeCount();
        // The object count appears only when more than one shape is loaded; e.g. three loaded
        // shapes give "Loaded X (3 objects).".
        GameEventBus.PublishMessage(loadedCount > 1
            ? $"Loaded {FormatShapeStatusName(shape)} ({loadedCount} objects)."
            : $"Loaded {FormatShapeStatusName(shape)}.");
    }

    private void EnforceMultiShapeLimitBeforeAdd()
    {
        int removedCount = 0;
        // Makes room before an add: the limit is at least 1, and the oldest entries at the front
        // of shapeWrappers are removed until the count falls below it; e.g. limit 3 with 3 loaded
        // removes one. The loop also stops once shapeWrappers is empty.
        while (GetLoadedShapeCount() >= Mathf.Max(1, maxMultiShapeInstances) && shapeWrappers.Count > 0)
        {
            GameObject oldest = shapeWrappers[0];
            shapeWrappers.RemoveAt(0);
            wrapperShapeTypes.Remove(oldest);
            selectedShapeRoots.Remove(oldest);
            // Every per-shape record goes, and if the removed shape was the active wrapper its
            // external controller reference is cleared too, so input routing does not keep a
            // controller of the removed shape.
            RemoveRuntimeShapeId(oldest);
            if (activeWrapper == oldest)
            {
                activeWrapper = null;
                activeExternalRotationController = null;
            }

            // Deactivating first hides the shape at once, whatever the timing of the destroy call.
            oldest.SetActive(false);
            DestroyRuntimeObject(oldest);
            removedCount++;
        }

        if (removedCount > 0)
        {
            // The message quotes the configured limit, not the value clamped to at least 1.
            GameEventBus.PublishMessage($"Object limit {maxMultiShapeInstances} reached: removed the oldest {(removedCount == 1 ? "shape" : removedCount + " shapes")}.");
        }
    }

    // Placement of new objects in the view

    private Vector3 GetSingleShapeMenuClearPosition()
    {
        // Without a placement camera the menu-clear spot falls back to this manager's local
        // origin.
        return TryGetViewportPlacementPosition(singleShapeMenuClearViewportX, out Vector3 position) ? position : Vector3.zero;
    }

    private Vector3 GetFirstVisibleAdditiveMenuClearPosition()
    {
        // Uses the horizontal centre of the view; without a camera it falls back to the first slot
        // of the fixed layout.
        return TryGetViewportPlacementPosition(0.5f, out Vector3 position) ? position : GetMultiShapeSlotPosition(0);
    }

    private Vector3 GetNextMultiShapePosition()
    {
        // multiShapePlacementCount picks the slot; it is only read here, not advanced.
        return GetMultiShapeSlotPosition(multiShapePlacementCount);
    }

    private Camera ResolvePlacementCamera()
    {
        // A null result makes every placement helper use its camera-free fallback; referenceCamera
        // is preferred over Camera.main.
        return viewerRelativeMultiShapePlacement ? (referenceCamera != null ? referenceCamera : Camera.main) : null;
    }

    private bool TryGetViewportPlacementPosition(float viewportX, out Vector3 localPosition)
    {
        localPosition = Vector3.zero;
        Camera viewer = ResolvePlacementCamera();
        if (viewer == null)
        {
            return false;
        }

        // For ViewportToWorldPoint the z value is the distance in world units in front of the
        // camera; the world point is then converted into this manager's local space.
        Vector3 world = viewer.ViewportToWorldPoint(new Vector3(viewportX, singleShapeMenuClearViewportY, singleShapeMenuClearDistance));
        localPosition = transform.InverseTransformPoint(world);
        return true;
    }

    // Slots alternate right and left of the centre on an arc around the viewer through this manager's origin;
    // each further ring lies deeper and is staggered by half a slot.
    private Vector3 GetMultiShapeSlotPosition(int placementIndex)
    {
        // Worked example with 4 per ring: index 5 gives ring 1, slot 1, side -1 and step 0 + 0.5 +
        // 0.5 = 1.0; index 0 gives ring 0, slot 0, side +1, step 0.5; index 2 gives slot 2, side
        // +1, step 1.5. slot / 2 is integer division, so slots 0 and 1 mirror each other.
        int perRing = Mathf.Max(1, placementsPerRing);
        int ring = Mathf.Max(0, placementIndex) / perRing;
        int slot = Mathf.Max(0, placementIndex) % perRing;
        int side = slot % 2 == 0 ? 1 : -1;
        float step = slot / 2 + 0.5f + (ring % 2) * 0.5f;
        Camera viewer = ResolvePlacementCamera();
        if (viewer == null)
        {
            // Camera-free layout is a flat row: index 0 sits at x = 1.0 × spacing, index 1 at -1.0
            // × spacing, and each ring lies ring × ring depth further along z.
            return new Vector3(side * (step + 0.5f) * multiShapePlacementSpacing, multiShapePlacementYOffset, ring * multiShapePlacementRingDepthSpacing);
        }

        Vector3 viewerPosition = viewer.transform.position;
        Vector3 toOrigin = Vector3.ProjectOnPlane(transform.position - viewerPosition, Vector3.up);
        // When the viewer stands within 0.1 units of the origin horizontally, the flattened camera
        // forward at the menu-clear distance replaces the too-short direction.
        if (toOrigin.sqrMagnitude < 0.01f)
        {
            toOrigin = Vector3.ProjectOnPlane(viewer.transform.forward, Vector3.up).normalized * singleShapeMenuClearDistance;
        }

        float radius = toOrigin.magnitude + ring * multiShapePlacementRingDepthSpacing;
        // Turns linear spacing into degrees on this ring's circle, with the radius floored at 0.1;
        // e.g. spacing 0.5 at radius 2 gives about 14.3 degrees per step, so with a 10 degree
        // centre gap step 0.5 lands near 17.2 degrees.
        float stepDegrees = Mathf.Rad2Deg * multiShapePlacementSpacing / Mathf.Max(0.1f, radius);
        // The angle is capped at half the arc, so slots beyond it share the arc's end angle.
        float angle = side * Mathf.Min(multiShapePlacementArcDegrees * 0.5f, multiShapePlacementCenterClearDegrees + step * stepDegrees);
        Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * toOrigin.normalized;
        // The point is measured from the viewer's position but at this manager's height, plus the
        // Y offset.
        Vector3 world = new Vector3(viewerPosition.x, transform.position.y, viewerPosition.z) + direction * radius + Vector3.up * multiShapePlacementYOffset;
        return transform.InverseTransformPoint(world);
    }
}
