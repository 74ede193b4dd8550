/*
 * Scatters pointCount copies of the prefab under this object. Each comes from a random 4D point in
 * the upper half of the unit ball, projected to 3D by dividing xyz by 1 - w, scaled by
 * hyperbolicRadius and tinted by its fourth coordinate. Optionally, random pairs of those points
 * are then joined by 32-vertex lines bent along a slerp arc. Geodesics read point positions, so
 * Start and the regenerate key both build points before geodesics. The two lists keep every
 * spawned object so ClearAll can destroy them and reset labels before a rebuild.
 */
using System.Collections.Generic;
using UnityEngine;

public class HyperbolicManager : MonoBehaviour
{
    [Header("4D Hyperbolic Settings")]
    public int pointCount = 1000;
    public float hyperbolicRadius = 1.5f;
    public GameObject pointPrefab;
    public bool animateRotation = true;
    public float rotationSpeed = 10f;
    public bool regenerateOnKey = true;
    public KeyCode regenerateKey = KeyCode.R;

    [Header("Visual Options")]
    public Gradient depthColor;
    public Material geodesicMaterial;

    [Header("Geodesic Settings")]
    public bool drawGeodesics = true;
    public int geodesicPairs = 50;

    [Header("Manager Integration")]
    public LabelManager labelManager;

    private List<GameObject> points = new List<GameObject>();
    private List<LineRenderer> geodesics = new List<LineRenderer>();

    void Start()
    {
        GeneratePoints();
        if (drawGeodesics)
            GenerateGeodesics();
    }

    void Update()
    {
        if (animateRotation)
            transform.Rotate(Vector3.up, Time.deltaTime * rotationSpeed);

        // The key is ignored while a UI text field has focus, so typing that letter does not
        // trigger a rebuild.
        if (regenerateOnKey && !UiPointerGuard.IsTextInputFocused() && Input.GetKeyDown(regenerateKey))
        {
            ClearAll();
            GeneratePoints();
            if (drawGeodesics)
                GenerateGeodesics();
        }
    }

    //  Generate random 4D hyperbolic points and project to 3D
    void GeneratePoints()
    {
        for (int i = 0; i < pointCount; i++)
        {
            Vector4 v4d = RandomHyperbolicPoint();
            Vector3 v3d = ProjectHyperbolicTo3D(v4d);

            GameObject p = Instantiate(pointPrefab, transform);
            p.transform.localPosition = v3d * hyperbolicRadius;
            p.transform.localScale = Vector3.one * 0.02f;
            p.name = "Vertex_" + i;

            // Color gradient by "altitude" (4th axis) while keeping vertex size compact.
            float depthFactor = v4d.w / (1 + v4d.sqrMagnitude);
            Renderer rend;
            if (p.TryGetComponent<Renderer>(out rend))
            {
                rend.material.color = depthColor.Evaluate(Mathf.Clamp01(depthFactor));
            }

            points.Add(p);
        }

        ApplyLabelsToPoints();
    }
    //  Generate geodesic (hyperbolic shortest path) lines
    void GenerateGeodesics()
    {
        for (int i = 0; i < geodesicPairs; i++)
        {
            int a = Random.Range(0, points.Count);
            int b = Random.Range(0, points.Count);
            // Skipped pairs are not retried, so fewer than geodesicPairs lines can appear.
            if (a == b) continue;

            Vector3 start = points[a].transform.localPosition;
            Vector3 end = points[b].transform.localPosition;

            GameObject lineObj = new GameObject("Geodesic_" + i);
            lineObj.transform.parent = transform;
            LineRenderer lr = lineObj.AddComponent<LineRenderer>();
            lr.material = geodesicMaterial;
            lr.widthMultiplier = 0.005f;
            lr.positionCount = 32;

            // Spherical interpolation (geodesic)
            for (int j = 0; j < 32; j++)
            {
                // Dividing by 31 makes t run from 0 to 1 inclusive, so the end vertices sit
                // exactly on the two points.
                float t = j / 31f;
                Vector3 pos = SphericalLerp(start, end, t);
                lr.SetPosition(j, pos);
            }

            geodesics.Add(lr);
        }
    }

    void ApplyLabelsToPoints()
    {
        if (labelManager == null)
            return;

        Transform[] transforms = new Transform[points.Count];
        for (int i = 0; i < points.Count; i++)
            transforms[i] = points[i].transform;

        // Transforms are passed in spawn order, matching the Vertex_i names.
        labelManager.ApplyLabels(LabelType.Vertex, transforms);
    }

    Vector4 RandomHyperbolicPoint()
    {
        // random point inside the upper half of the unit 4-ball
        Vector4 v;
        // Rejection sampling redraws any box sample that falls outside the unit ball. Drawing w
        // from 0..1 keeps only the upper half.
        do
        {
            v = new Vector4(
                Random.Range(-1f, 1f),
                Random.Range(-1f, 1f),
                Random.Range(-1f, 1f),
                Random.Range(0f, 1f) // extended dimension
            );
        } while (v.sqrMagnitude > 1f);

        return v;
    }

    Vector3 ProjectHyperbolicTo3D(Vector4 v)
    {
        // stereographic projection (4D → 3D)
        float denom = 1 - v.w;
        // Example: (0.3, 0, 0, 0.5) maps to (0.6, 0, 0). Points with w near 1 are pushed far
        // outward.
        return new Vector3(v.x, v.y, v.z) / denom;
    }

    Vector3 SphericalLerp(Vector3 a, Vector3 b, float t)
    {
        // Clamping keeps Acos defined when rounding pushes the dot product slightly past ±1.
        float theta = Mathf.Acos(Mathf.Clamp(Vector3.Dot(a.normalized, b.normalized), -1f, 1f));
        // Same-direction endpoints return a directly, avoiding a division by sin(0).
        if (theta == 0) return a;
        float sinTheta = Mathf.Sin((1 - t) * theta);
        float sin = Mathf.Sin(t * theta);
        float sinTotal = Mathf.Sin(theta);
        return (a * sinTheta + b * sin) / sinTotal;
    }

    void ClearAll()
    {
        foreach (var p in points)
            Destroy(p);
        foreach (var g in geodesics)
            Destroy(g.gameObject);

        if (labelManager != null)
            labelManager.ClearAllLabels();

        // Destroy only takes effect at frame end, so the lists are emptied here to make the next
        // generation start from nothing.
        points.Clear();
        geodesics.Clear();
    }
}
