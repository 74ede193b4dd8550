/*
 * Builds a set of child LineRenderer segments and rewrites their two endpoints and colors every
 * frame to draw a moving field of line fibers. EnsureGenerated creates the children lazily and
 * runs from both Start and every Update, so a changed count or a destroyed child is rebuilt on the
 * next frame. All lines share one material, and rotationSpeed drives both the endpoint flow and
 * the whole-object spin, which SetRotation switches on or off together.
 */
using UnityEngine;

/// <summary>
/// 扭量纤维（Twistor fibers）生成器。
/// 用一组随时间变化的线段进行近似展示。
/// </summary>
public class TwistorGenerator : MonoBehaviour
{
    [Header("Twistor Field Settings")]
    public int twistorCount = 64;
    public float radius = 1.5f;
    public float rotationSpeed = 0.5f;
    public float phaseOffset = 0.25f;
    public float lineWidth = 0.018f;
    public Color lineColorA = new Color(1f, 0.66f, 0.30f, 0.94f);
    public Color lineColorB = new Color(0.38f, 0.85f, 1f, 0.94f);
    public bool animateLineColors = true;
    public float colorCycleSpeed = 1f;
    public bool enableRotation;
    public bool enableFlowMotion;

    public Material lineMaterial;

    private LineRenderer[] lines;

    private void Start()
    {
        EnsureGenerated();
    }

    public void EnsureGenerated()
    {
        // Clamped here too, since code can set the public field below one at runtime.
        twistorCount = Mathf.Max(1, twistorCount);
        if (HasGeneratedLines())
        {
            return;
        }

        ClearLines();

        lines = new LineRenderer[twistorCount];
        for (int i = 0; i < twistorCount; i++)
        {
            GameObject lineObj = new GameObject($"TwistorLine_{i}");
            lineObj.transform.SetParent(transform, false);

            LineRenderer lr = lineObj.AddComponent<LineRenderer>();
            lr.widthMultiplier = lineWidth;
            lr.positionCount = 2;
            lr.useWorldSpace = false;
            lr.sharedMaterial = ResolveLineMaterial();
            float color01 = twistorCount <= 1 ? 0f : (float)i / (twistorCount - 1);
            Color lineColor = Color.Lerp(lineColorA, lineColorB, color01);
            lr.startColor = lineColor;
            lr.endColor = lineColor;

            lines[i] = lr;
        }
    }

    private void Update()
    {
        EnsureGenerated();
        float t = Time.time;
        // With flow off the phase stays zero, so endpoints depend only on the index and the fibers
        // hold still.
        float flowPhase = enableFlowMotion ? t * rotationSpeed : 0f;

        for (int i = 0; i < twistorCount; i++)
        {
            // Evenly spaced angles around a full turn; 64 lines step by about 0.098 radians.
            float u = (i / (float)twistorCount) * Mathf.PI * 2f;
            float a = u + flowPhase;
            // b moves at phaseOffset times the rate of a, so 0.25 makes it a quarter as fast,
            // shearing the two endpoints against each other over time.
            float b = u + flowPhase * phaseOffset;

            Vector3 p1 = new Vector3(Mathf.Cos(a), Mathf.Sin(a), Mathf.Sin(b)) * radius;
            Vector3 p2 = new Vector3(Mathf.Cos(b), Mathf.Sin(b), Mathf.Cos(a)) * radius;

            lines[i].SetPosition(0, p1);
            lines[i].SetPosition(1, p2);

            if (animateLineColors)
            {
                // pulse stays in 0..1, and each line is shifted 0.21 radians so the colors ripple
                // along the set; a negative speed counts as zero, freezing each line at its own
                // shade.
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * 1.4f * Mathf.Max(0.0f, colorCycleSpeed) + i * 0.21f);
                Color c = Color.Lerp(lineColorA, lineColorB, pulse);
                lines[i].startColor = c;
                lines[i].endColor = c;
            }
            else
            {
                float static01 = twistorCount <= 1 ? 0f : (float)i / (twistorCount - 1);
                Color c = Color.Lerp(lineColorA, lineColorB, static01);
                lines[i].startColor = c;
                lines[i].endColor = c;
            }
        }

        if (enableRotation)
        {
            // Spins in world space at rotationSpeed times 30 degrees per second, so the default
            // 0.5 gives 15 degrees per second.
            transform.Rotate(Vector3.up, Time.deltaTime * Mathf.Max(0.0f, rotationSpeed) * 30f, Space.World);
        }
    }

    /// <summary>
    /// 设置旋转开关以便外部组件统一驱动。
    /// </summary>
    public void SetRotation(bool on)
    {
        enableRotation = on;
        enableFlowMotion = on;
    }

    private void OnDestroy()
    {
        ClearLines();
    }

    private bool HasGeneratedLines()
    {
        if (lines == null || lines.Length != twistorCount)
        {
            return false;
        }

        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i] == null)
            {
                return false;
            }
        }

        return true;
    }

    private void ClearLines()
    {
        if (lines == null)
        {
            return;
        }

        foreach (var line in lines)
        {
            if (line == null)
            {
                continue;
            }

            // Edit-mode teardown needs DestroyImmediate because Destroy is only allowed while
            // playing.
            if (Application.isPlaying)
            {
                Destroy(line.gameObject);
            }
            else
            {
                DestroyImmediate(line.gameObject);
            }
        }

        // Nulling the array makes HasGeneratedLines report false, so the next EnsureGenerated
        // rebuilds.
        lines = null;
    }

    public LineRenderer[] GetLines()
    {
        return lines;
    }

    private Material ResolveLineMaterial()
    {
        if (lineMaterial != null)
        {
            return lineMaterial;
        }

        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            shader = Shader.Find("Unlit/Color");
        }
        if (shader == null)
        {
            shader = Shader.Find("Standard");
        }

        // The new material is stored back into lineMaterial, so it is built once and shared by
        // every line; per-line tints still come from the LineRenderer start and end colors.
        lineMaterial = new Material(shader);
        if (lineMaterial.HasProperty("_Color"))
        {
            lineMaterial.color = lineColorA;
        }

        if (lineMaterial.HasProperty("_BaseColor"))
        {
            lineMaterial.SetColor("_BaseColor", lineColorA);
        }

        return lineMaterial;
    }

    private void OnValidate()
    {
        if (colorCycleSpeed < 0f)
        {
            colorCycleSpeed = 0f;
        }
        if (twistorCount < 1)
        {
            twistorCount = 1;
        }
    }
}
