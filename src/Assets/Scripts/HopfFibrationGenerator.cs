/*
 * Draws a Hopf fibration as child LineRenderers, one closed loop per fiber, by sampling points on
 * the 3-sphere and stereographically projecting them into local space scaled by sphereRadius.
 * Start calls EnsureGenerated, which builds fibers only when the cached arrays and renderers no
 * longer match the current settings. GenerateFibers destroys old children, creates new ones,
 * stores each fiber's θ and φ, then fills positions through UpdateFiberPositions. Update can spin
 * the object, slide points along their fibers, or rebuild everything. The four private arrays are
 * parallel, indexed by fiber, and ClearFibers nulls them together.
 */
using UnityEngine;

public class HopfFibrationGenerator : MonoBehaviour
{
    public Material fiberMaterial;
    [Header("Hopf Fibration Settings")]
    public int fiberCount = 128;   // number of fiber circles (θ samples)
    public int pointsPerFiber = 96; // points along each fiber circle (φ samples)
    public float sphereRadius = 1.2f;
    public bool enableRotation = false;
    public float rotationSpeed = 0.6f;
    public float lineWidth = 0.018f;
    [Range(0,8)] public int roundedLineSegments = 6;
    public Color fiberColorA = new Color(1f, 0.44f, 0.84f, 0.92f);
    public Color fiberColorB = new Color(0.36f, 0.86f, 1f, 0.92f);
    public bool enableFlowMotion = false;
    public float flowSpeed = 0.9f;
    public bool regenerateEachFrame = false; // leave false once generated
    public bool debug = false;

    private GameObject[] fiberObjects; // one GameObject per fiber circle
    private LineRenderer[] fiberLines;
    private float[] fiberTheta;
    private float[] fiberPhi;

    void Start()
    {
        EnsureGenerated();
    }

    public void EnsureGenerated()
    {
        // Clamping runs before the check, so a fiberCount of 0 becomes 1 and a pointsPerFiber of 3
        // becomes 8, and HasGeneratedFibers compares against these clamped values.
        fiberCount = Mathf.Max(1, fiberCount);
        pointsPerFiber = Mathf.Max(8, pointsPerFiber);
        if (HasGeneratedFibers())
            return;

        GenerateFibers();
    }

    void Update()
    {
        if (enableRotation)
        {
            this.transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime);
        }
        if (enableFlowMotion)
        {
            // A negative flowSpeed is clamped to 0, which freezes the phase. Adding the phase to t
            // multiplies both complex coordinates by the same unit factor, so points slide along
            // the same circles rather than moving to new ones.
            UpdateFiberPositions(Time.time * Mathf.Max(0f, flowSpeed));
        }
        if (regenerateEachFrame)
        {
            ClearFibers();
            GenerateFibers();
        }
    }

    void GenerateFibers()
    {
        fiberCount = Mathf.Max(1, fiberCount);
        pointsPerFiber = Mathf.Max(8, pointsPerFiber);
        // Destroys the previous children before the arrays are replaced, so no orphaned fiber
        // objects stay under this transform.
        ClearFibers();

        fiberObjects = new GameObject[fiberCount];
        fiberLines = new LineRenderer[fiberCount];
        fiberTheta = new float[fiberCount];
        fiberPhi = new float[fiberCount];

        for (int i = 0; i < fiberCount; i++)
        {
            GameObject fiberGO = new GameObject($"HopfFiber_{i}");
            fiberGO.transform.parent = this.transform;
            fiberGO.AddComponent<VisualOverrideExempt>().reason = "Edge color channel";
            fiberObjects[i] = fiberGO;

            LineRenderer lr = fiberGO.AddComponent<LineRenderer>();
            fiberLines[i] = lr;
            lr.sharedMaterial = ResolveFiberMaterial();
            lr.widthMultiplier = lineWidth;
            lr.positionCount = pointsPerFiber;
            lr.useWorldSpace = false;
            lr.loop = true; // fibers are closed curves
            lr.numCapVertices = roundedLineSegments;
            lr.numCornerVertices = roundedLineSegments;

            // With 128 fibers, i = 127 gives 1 and pure fiberColorB. A single fiber takes
            // fiberColorA and avoids dividing by zero.
            float fiberT = fiberCount <= 1 ? 0f : (float)i / (float)(fiberCount - 1);
            Color fiberColor = Color.Lerp(fiberColorA, fiberColorB, fiberT);
            lr.startColor = fiberColor;
            lr.endColor = fiberColor;

            // Sample across θ (0 to π) and φ (0 to 2π)
            float theta = (float)i / fiberCount * Mathf.PI; // θ ∈ [0, π]
            // θ and φ both grow with i, so the fibers follow one path over the base sphere rather
            // than a grid. For n = 128, i = 64 gives θ = π/2 and φ = π, and θ never reaches π.
            float phi = (float)i / fiberCount * 2f * Mathf.PI; // φ ∈ [0, 2π]
            fiberTheta[i] = theta;
            fiberPhi[i] = phi;

            if (debug) Debug.Log($"Generated fiber {i} at theta={theta}, phi={phi}");
        }

        UpdateFiberPositions(0f);
    }
    /// <summary>
    /// Rebuilds unconditionally, unlike EnsureGenerated.
    /// </summary>
    public void GenerateFibersForValidation()
    {
        GenerateFibers();
    }

    private bool HasGeneratedFibers()
    {
        if (fiberObjects == null || fiberLines == null || fiberTheta == null || fiberPhi == null)
            return false;
        // A length mismatch means fiberCount changed since the last build, so EnsureGenerated
        // rebuilds.
        if (fiberObjects.Length != fiberCount || fiberLines.Length != fiberCount || fiberTheta.Length != fiberCount || fiberPhi.Length != fiberCount)
            return false;

        for (int i = 0; i < fiberCount; i++)
        {
            LineRenderer lr = fiberLines[i];
            // A changed pointsPerFiber shows up here as a different positionCount.
            if (fiberObjects[i] == null || lr == null || lr.positionCount != pointsPerFiber)
                return false;
        }

        return true;
    }

    void UpdateFiberPositions(float phase)
    {
        if (fiberLines == null || fiberTheta == null || fiberPhi == null)
            return;

        // Iterates only as far as the shortest array, so the index stays in bounds for all three
        // arrays.
        int fibers = Mathf.Min(fiberLines.Length, Mathf.Min(fiberTheta.Length, fiberPhi.Length));
        for (int f = 0; f < fibers; f++)
        {
            LineRenderer lr = fiberLines[f];
            if (lr == null) continue;

            float theta = fiberTheta[f];
            float phi = fiberPhi[f];

            for (int j = 0; j < pointsPerFiber; j++)
            {
                // t covers [0, 2π) without repeating the start point; lr.loop draws the closing
                // segment back to j = 0.
                float t = (float)j / pointsPerFiber * 2f * Mathf.PI + phase;
                Vector4 v = HopfCircle(theta, phi, t);
                Vector3 worldPos = StereographicProjection(v) * sphereRadius;
                lr.SetPosition(j, worldPos);
            }
        }
    }

    void ClearFibers()
    {
        if (fiberObjects == null) return;

        foreach (var fiber in fiberObjects)
        {
            if (fiber != null)
            {
                // Destroy is deferred and only works in play mode; edit mode needs
                // DestroyImmediate.
                if (Application.isPlaying)
                    Destroy(fiber);
                else
                    DestroyImmediate(fiber);
            }
        }

        // After nulling, HasGeneratedFibers returns false and UpdateFiberPositions does nothing
        // until the next build.
        fiberObjects = null;
        fiberLines = null;
        fiberTheta = null;
        fiberPhi = null;
    }

    void OnDestroy()
    {
        ClearFibers();
    }

    /// <summary>
    /// Returns a unit 4D vector on S³ parameterized by latitude θ ∈ [0, π]
    /// and longitude φ ∈ [0, 2π], as in the Hopf construction.
    /// Returns v = (x, y, z, w) on the 3-sphere S³ ⊂ ℝ⁴.
    /// </summary>
    Vector4 HopfCircle(float theta, float phi, float t)
    {
        // α = e^(i(t+φ)) · cos(θ/2), β = e^(i(t−φ)) · sin(θ/2)
        float cosR = Mathf.Cos(theta / 2f);
        // Because cos² + sin² = 1, |α|² + |β|² = 1, so the result is a unit vector. θ = 0 makes β
        // zero.
        float sinR = Mathf.Sin(theta / 2f);

        float a_r = cosR * Mathf.Cos(t + phi);
        float a_i = cosR * Mathf.Sin(t + phi);
        float b_r = sinR * Mathf.Cos(t - phi);
        float b_i = sinR * Mathf.Sin(t - phi);

        // Ordered as (Re α, Im α, Re β, Im β), so Im β becomes w, the coordinate the projection
        // divides by.
        return new Vector4(a_r, a_i, b_r, b_i);
    }

    /// <summary>
    /// Stereographic projection from S³ (excluding north pole (0,0,0,1)) to ℝ³.
    /// Maps (x, y, z, w) → (x/(1−w), y/(1−w), z/(1−w))
    /// Guards against division near the pole with an epsilon clamp.
    /// </summary>
    Vector3 StereographicProjection(Vector4 v)
    {
        // For a unit vector w ≤ 1, so denom lies in [0, 2]. A point with w = 0.99999 is clamped to
        // 1e-5, which scales x, y and z by 100000.
        float denom = 1f - v.w;
        // Avoid catastrophic projection near north pole.
        if (Mathf.Abs(denom) < 1e-5f)
            denom = (denom >= 0f ? 1e-5f : -1e-5f);

        return new Vector3(v.x, v.y, v.z) / denom;
    }

    /// <summary>
    /// Returns the fiber GameObjects for animation or cleanup.
    /// </summary>
    public GameObject[] GetFibers()
    {
        // Returns the live array, which is null before generation and after ClearFibers.
        return fiberObjects;
    }

    Material ResolveFiberMaterial()
    {
        if (fiberMaterial != null)
            return fiberMaterial;

        // Tries the shaders in order. The material is cached in fiberMaterial, so every fiber
        // shares one instance.
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        if (shader == null) shader = Shader.Find("Standard");

        fiberMaterial = new Material(shader);
        // Tints the shared material with fiberColorA through whichever color property the shader
        // has; per-fiber colors come from the LineRenderer start and end colors.
        if (fiberMaterial.HasProperty("_Color")) fiberMaterial.color = fiberColorA;
        if (fiberMaterial.HasProperty("_BaseColor")) fiberMaterial.SetColor("_BaseColor", fiberColorA);
        return fiberMaterial;
    }
}
