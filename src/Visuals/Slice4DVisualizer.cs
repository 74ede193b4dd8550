/*
 * Each frame, or on demand, rotates the 4D vertices of a Rotatable4DObject and keeps those whose W
 * lies within thickness of sliceW. It projects the kept vertices to 3D and places a pooled marker
 * at each. Markers are children of this object and are reused by index across refreshes; the
 * surplus is hidden, not destroyed. When no prefab is set, markers are cloned from a hidden sphere
 * template that is built once and destroyed with this component.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Creates lightweight markers for vertices that cross the current W slice.
/// Use this instead of duplicating geometry when only the slice indicator is needed.
/// </summary>
public class Slice4DVisualizer : MonoBehaviour
{
    [Header("References")]
    public Rotatable4DObject sourceObject;
    public Rotatable4DController sourceController;
    public GameObject markerPrefab;

    [Header("Slice")]
    public float sliceW = 0.0f;
    public float thickness = 0.1f;
    public bool autoRefresh = true;

    public int maxMarkers = 128;

    public float markerScale = 0.08f;

    private readonly List<GameObject> markers = new List<GameObject>();
    private GameObject runtimeTemplate;

    /// <summary>
    /// An editor reset fills missing references from the first Rotatable4DObject in the scene and
    /// the controller on that same GameObject.
    /// </summary>
    private void Reset()
    {
        if (sourceObject == null)
        {
            sourceObject = FindObjectOfType<Rotatable4DObject>();
        }

        if (sourceController == null)
        {
            sourceController = sourceObject != null
                ? sourceObject.GetComponent<Rotatable4DController>()
                : null;
        }
    }

    private void Update()
    {
        if (autoRefresh)
        {
            RefreshSlice();
        }
    }

    [ContextMenu("Refresh Slice")]
    public void RefreshSlice()
    {
        if (sourceObject == null)
            return;

        Vector4[] vertices = sourceObject.GetVertices();
        if (vertices == null || vertices.Length == 0)
        {
            HideAllMarkers();
            return;
        }

        // The controller's rotation takes precedence, and the object's own rotation is the
        // fallback. This local is named transform, so the component's transform is reached through
        // base.transform below.
        Matrix4x4 transform = sourceController != null
            ? sourceController.CurrentRotation
            : sourceObject.CurrentRotation;

        float d = sourceObject.projectionDistance;
        float scale = sourceObject.scale;
        int used = 0;

        for (int i = 0; i < vertices.Length && used < maxMarkers; i++)
        {
            Vector4 world4 = transform * vertices[i];
            // With sliceW 0 and thickness 0.1, a rotated W of 0.08 is kept and -0.15 is skipped.
            // The loop stops once maxMarkers markers are placed.
            if (Mathf.Abs(world4.w - sliceW) > thickness)
                continue;

            // The projected point is scaled in this object's local space, then converted to world
            // space through its transform.
            Vector3 local3 = Projection4D.ProjectPerspective(world4, d) * scale;
            GameObject marker = GetOrCreateMarker(used);
            marker.transform.position = base.transform.TransformPoint(local3);
            marker.transform.localScale = Vector3.one * markerScale;
            marker.SetActive(true);
            used++;
        }

        for (int i = used; i < markers.Count; i++)
        {
            markers[i].SetActive(false);
        }
    }

    private GameObject GetOrCreateMarker(int index)
    {
        // Grows the pool until the index exists, so index 5 on an empty pool creates markers 0
        // through 5. New markers stay inactive until RefreshSlice positions them.
        while (markers.Count <= index)
        {
            GameObject markerSource = markerPrefab != null
                ? markerPrefab
                : GetRuntimeTemplate();
            GameObject marker = Instantiate(markerSource, transform);
            marker.name = $"SliceMarker_{markers.Count}";
            marker.SetActive(false);
            markers.Add(marker);
        }

        return markers[index];
    }

    private GameObject GetRuntimeTemplate()
    {
        if (runtimeTemplate != null)
            return runtimeTemplate;

        runtimeTemplate = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        runtimeTemplate.name = "SliceMarkerTemplate";

        Collider collider = runtimeTemplate.GetComponent<Collider>();
        if (collider != null)
            Destroy(collider);

        runtimeTemplate.SetActive(false);
        return runtimeTemplate;
    }

    private void HideAllMarkers()
    {
        for (int i = 0; i < markers.Count; i++)
        {
            if (markers[i] != null)
                markers[i].SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (runtimeTemplate != null)
            Destroy(runtimeTemplate);
    }

    /// <summary>
    /// Clamps inspector values so thickness is never negative, at least one marker can show, and
    /// markers keep a nonzero size.
    /// </summary>
    private void OnValidate()
    {
        thickness = Mathf.Max(0f, thickness);
        maxMarkers = Mathf.Max(1, maxMarkers);
        markerScale = Mathf.Max(0.001f, markerScale);
    }
}
