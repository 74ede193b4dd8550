/*
 * Provides a hue picker on a UI rect. A world or local point is turned into an angle, and the
 * angle into a hue in [0,1). The handle is then placed on a circle at that angle and tinted with
 * the hue. EnsureVisuals looks up missing image and handle references on demand. A ring texture is
 * generated once and shared by every instance. SetHue fires onValueChanged only when the hue
 * actually changes; SetHueWithoutNotify updates quietly.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public class VrColorWheelControl : MonoBehaviour
{
    /// <summary>
    /// These ring radii are fractions of the texture's half-size, and only texture generation uses
    /// them; hit testing ignores them.
    /// </summary>
    private const float DefaultInnerRadius = 0.52f;
    private const float DefaultOuterRadius = 0.94f;
    private const int TextureSize = 256;

    /// <summary>
    /// Static, so it is built on first need and then reused by every wheel.
    /// </summary>
    private static Texture2D sharedWheelTexture;

    /// <summary>
    /// Handle distance as a fraction of half the rect's smaller side, clamped to [0.1, 1] at use.
    /// For example, a 200x100 rect at 0.72 gives 50 * 0.72 = 36.
    /// </summary>
    [Range(0.1f, 1f)]
    public float handleRadiusNormalized = 0.72f;
    public bool interactable = true;
    public HueChangedEvent onValueChanged = new HueChangedEvent();

    [Range(0f, 1f)]
    [SerializeField] private float hue;
    public RawImage wheelImage;
    public RectTransform handleRect;
    public Graphic handleGraphic;

    private RectTransform rectTransform;

    public float Hue => hue;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        EnsureVisuals();
        ApplyHueVisual();
    }

    private void OnEnable()
    {
        EnsureVisuals();
        ApplyHueVisual();
    }

    public void SetHueWithoutNotify(float value)
    {
        // Repeat wraps instead of clamping: 1.25 becomes 0.25 and -0.1 becomes 0.9.
        hue = Mathf.Repeat(value, 1f);
        EnsureVisuals();
        ApplyHueVisual();
    }

    public void SetHue(float value)
    {
        float clamped = Mathf.Repeat(value, 1f);
        // When the hue is effectively unchanged, the visuals still refresh but no event fires.
        if (Mathf.Approximately(hue, clamped))
        {
            EnsureVisuals();
            ApplyHueVisual();
            return;
        }

        hue = clamped;
        EnsureVisuals();
        ApplyHueVisual();
        onValueChanged.Invoke(hue);
    }

    public bool ApplyLocalPoint(Vector2 localPoint)
    {
        if (!interactable)
            return false;

        if (!ContainsLocalPointInWheel(localPoint))
            return false;

        // Atan2 yields -π..π; dividing by 2π gives -0.5..0.5, and +1 with Repeat folds it into
        // [0,1). For example, (1,0) gives hue 0 and (0,-1) gives -0.25, which becomes 0.75.
        float newHue = Mathf.Repeat(Mathf.Atan2(localPoint.y, localPoint.x) / (Mathf.PI * 2f) + 1f, 1f);
        SetHue(newHue);
        return true;
    }

    public bool ApplyWorldPoint(Vector3 worldPoint)
    {
        if (!interactable)
            return false;
        if (rectTransform == null)
            rectTransform = GetComponent<RectTransform>();
        if (rectTransform == null)
            return false;

        return TryGetLocalPoint(worldPoint, out Vector2 localPoint) && ApplyLocalPoint(localPoint);
    }

    public bool ContainsWorldPointInWheel(Vector3 worldPoint)
    {
        return TryGetLocalPoint(worldPoint, out Vector2 localPoint) && ContainsLocalPointInWheel(localPoint);
    }

    public bool ContainsLocalPointInWheel(Vector2 localPoint)
    {
        if (rectTransform == null)
            rectTransform = GetComponent<RectTransform>();
        if (rectTransform == null)
            return false;

        // Dividing by the half-size per axis makes the hit area the ellipse inscribed in the rect,
        // including the center hole. For a 200x100 rect, (80,30) maps to (0.8,0.6), giving 0.64 +
        // 0.36 = 1, which counts as inside.
        Vector2 halfSize = rectTransform.rect.size * 0.5f;
        // A degenerate rect is rejected before the divisions below.
        if (halfSize.x <= 0.001f || halfSize.y <= 0.001f)
            return false;

        float normalizedX = localPoint.x / halfSize.x;
        float normalizedY = localPoint.y / halfSize.y;
        float normalizedRadius = new Vector2(normalizedX, normalizedY).sqrMagnitude;
        return normalizedRadius <= 1f;
    }

    private bool TryGetLocalPoint(Vector3 worldPoint, out Vector2 localPoint)
    {
        localPoint = Vector2.zero;
        if (rectTransform == null)
            rectTransform = GetComponent<RectTransform>();
        if (rectTransform == null)
            return false;

        // Depth is dropped after conversion, so a point off the rect's plane is projected onto it
        // along the rect's normal.
        Vector3 localPoint3 = rectTransform.InverseTransformPoint(worldPoint);
        localPoint = new Vector2(localPoint3.x, localPoint3.y);
        return true;
    }

    private void EnsureVisuals()
    {
        if (wheelImage == null)
            wheelImage = GetComponentInChildren<RawImage>(true);

        if (handleRect == null)
        {
            // Find matches direct children by name only, and the cast yields null for a plain
            // Transform.
            Transform handle = transform.Find("Handle");
            if (handle != null)
                handleRect = handle as RectTransform;
        }

        if (handleGraphic == null && handleRect != null)
            handleGraphic = handleRect.GetComponent<Graphic>();

        // A texture that is already assigned is kept; the generated ring fills in only when none
        // is set.
        if (wheelImage != null && wheelImage.texture == null)
            wheelImage.texture = GetSharedWheelTexture();
    }

    private void ApplyHueVisual()
    {
        EnsureVisuals();
        if (rectTransform == null)
            rectTransform = GetComponent<RectTransform>();
        if (rectTransform == null)
            return;

        float radians = hue * Mathf.PI * 2f;
        float handleRadius = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) * 0.5f * Mathf.Clamp(handleRadiusNormalized, 0.1f, 1f);
        // Uses the same cos/sin angle convention as ApplyLocalPoint, so the handle lands where the
        // pointer was.
        Vector2 handlePosition = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * handleRadius;

        if (handleRect != null)
            handleRect.anchoredPosition = handlePosition;
        if (handleGraphic != null)
            handleGraphic.color = Color.HSVToRGB(hue, 0.9f, 1f);
    }

    private static Texture2D GetSharedWheelTexture()
    {
        if (sharedWheelTexture != null)
            return sharedWheelTexture;

        Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, mipChain: false, linear: false);
        texture.name = "VrColorWheelTexture";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;

        // For 256 pixels the center is 127.5, so pixels 0 and 255 map to -1 and 1.
        float center = (TextureSize - 1) * 0.5f;
        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                float dx = (x - center) / center;
                float dy = (y - center) / center;
                float radius = Mathf.Sqrt(dx * dx + dy * dy);

                // Pixels outside the ring band stay transparent.
                if (radius < DefaultInnerRadius || radius > DefaultOuterRadius)
                {
                    texture.SetPixel(x, y, Color.clear);
                    continue;
                }

                float normalizedAngle = Mathf.Repeat(Mathf.Atan2(dy, dx) / (Mathf.PI * 2f) + 1f, 1f);
                Color color = Color.HSVToRGB(normalizedAngle, 0.9f, 1f);
                color.a = 1f;
                texture.SetPixel(x, y, color);
            }
        }

        // makeNoLongerReadable drops the CPU copy after upload, so pixels can't be read or set
        // afterward.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        sharedWheelTexture = texture;
        return sharedWheelTexture;
    }

    /// <summary>
    /// Serializable so the event can be wired in the Inspector.
    /// </summary>
    [System.Serializable]
    public sealed class HueChangedEvent : UnityEvent<float>
    {
    }
}
