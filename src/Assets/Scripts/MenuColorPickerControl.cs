/*
 * An HSV color picker for menus: on a circular wheel, the angle sets hue and the distance from the
 * center sets saturation, while a slider sets brightness. The wheel surface forwards presses and
 * drags to the control. The control converts the screen point to wheel-local coordinates, updates
 * hue and saturation, and refreshes the swatch, hex text, slider and handle. The wheel texture is
 * built once and shared by every instance through a static field. User edits raise onColorChanged,
 * but SetColorWithoutNotify does not.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class MenuColorWheelPointerSurface : MonoBehaviour, IPointerDownHandler, IDragHandler, ICanvasRaycastFilter
{
    public MenuColorPickerControl owner;

    public void OnPointerDown(PointerEventData eventData)
    {
        owner?.HandleWheelPointer(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        owner?.HandleWheelPointer(eventData);
    }

    /// <summary>
    /// Returns false when no owner is set, so the surface then takes no raycasts. Otherwise only
    /// points inside the wheel's ellipse are hits, so the rect's transparent corners let clicks
    /// pass through.
    /// </summary>
    public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        return owner != null && owner.IsScreenPointInsideWheel(screenPoint, eventCamera);
    }
}

public sealed class MenuColorPickerControl : MonoBehaviour
{
    [Serializable]
    public sealed class ColorChangedEvent : UnityEngine.Events.UnityEvent<Color>
    {
    }

    private const int TextureSize = 192;
    private static Texture2D sharedWheelTexture;

    [Range(0.0f, 1.0f)]
    public float hue;
    [Range(0.0f, 1.0f)]
    public float saturation = 0.9f;
    [Range(0.0f, 1.0f)]
    public float brightness = 1.0f;
    public RawImage wheelImage;
    public RectTransform wheelRect;
    public RectTransform handleRect;
    public Slider brightnessSlider;
    public Text hexReadout;
    public Image swatchImage;
    public ColorChangedEvent onColorChanged = new ColorChangedEvent();

    private bool initialized;

    public Color CurrentColor
    {
        get
        {
            // Hue is wrapped rather than clamped, so 1.25 reads as 0.25. Alpha is forced to 1, so
            // the picker never yields a transparent color.
            Color color = Color.HSVToRGB(Mathf.Repeat(hue, 1.0f), Mathf.Clamp01(saturation), Mathf.Clamp01(brightness));
            color.a = 1.0f;
            return color;
        }
    }

    private void Awake()
    {
        EnsureInitialized();
        RefreshVisuals(false);
    }

    private void OnEnable()
    {
        // EnsureInitialized runs from both Awake and OnEnable, but its flag keeps the slider
        // listener from being added twice.
        EnsureInitialized();
        RefreshVisuals(false);
    }

    public void SetColorWithoutNotify(Color color)
    {
        float h;
        float s;
        float v;
        // Any alpha in the input is discarded, because CurrentColor always rebuilds the color from
        // hue, saturation and brightness.
        Color.RGBToHSV(color, out h, out s, out v);
        hue = Mathf.Repeat(h, 1.0f);
        saturation = Mathf.Clamp01(s);
        brightness = Mathf.Clamp01(v);

        if (brightnessSlider != null)
        {
            brightnessSlider.SetValueWithoutNotify(brightness);
        }

        RefreshVisuals(false);
    }

    public void HandleWheelPointer(PointerEventData eventData)
    {
        EnsureInitialized();
        if (eventData == null)
        {
            return;
        }

        // Uses the camera that was current at press time, matching the camera passed to the
        // raycast filter for Screen Space Camera canvases.
        if (!TryGetWheelLocalPoint(eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
        {
            return;
        }

        ApplyWheelLocalPoint(localPoint);
    }

    public bool IsScreenPointInsideWheel(Vector2 screenPoint, Camera eventCamera)
    {
        return TryGetWheelLocalPoint(screenPoint, eventCamera, out Vector2 localPoint) &&
               IsLocalPointInsideWheel(localPoint);
    }

    private bool TryGetWheelLocalPoint(Vector2 screenPoint, Camera eventCamera, out Vector2 localPoint)
    {
        localPoint = Vector2.zero;
        if (wheelRect == null)
        {
            return false;
        }

        return RectTransformUtility.ScreenPointToLocalPointInRectangle(wheelRect, screenPoint, eventCamera, out localPoint);
    }

    private void ApplyWheelLocalPoint(Vector2 localPoint)
    {
        Vector2 halfSize = wheelRect.rect.size * 0.5f;
        // A collapsed rect is ignored, since the divisions below would divide by zero.
        if (halfSize.x <= 0.001f || halfSize.y <= 0.001f)
        {
            return;
        }

        // Dividing by each half-size maps an elliptical wheel onto the unit circle. For a 200x100
        // rect, the point (50, 25) becomes (0.5, 0.5), with a radius of about 0.707.
        Vector2 normalized = new Vector2(localPoint.x / halfSize.x, localPoint.y / halfSize.y);
        float radius = normalized.magnitude;
        // Points past the rim are ignored rather than clamped, so dragging outside the wheel
        // leaves the color unchanged.
        if (radius > 1.0f)
        {
            return;
        }

        // Right at the center the angle is meaningless, so hue keeps its previous value and only
        // saturation drops to about zero.
        if (normalized.sqrMagnitude > 0.0001f)
        {
            // The angle is measured counterclockwise from +x: (0, 1) gives PI/2, which becomes hue
            // 0.25.
            float angle = Mathf.Atan2(normalized.y, normalized.x);
            hue = Mathf.Repeat(angle / (Mathf.PI * 2.0f), 1.0f);
        }
        saturation = Mathf.Clamp01(Mathf.Min(1.0f, radius));

        RefreshVisuals(true);
    }

    private bool IsLocalPointInsideWheel(Vector2 localPoint)
    {
        if (wheelRect == null)
        {
            return false;
        }

        Vector2 halfSize = wheelRect.rect.size * 0.5f;
        if (halfSize.x <= 0.001f || halfSize.y <= 0.001f)
        {
            return false;
        }

        Vector2 normalized = new Vector2(localPoint.x / halfSize.x, localPoint.y / halfSize.y);
        return normalized.sqrMagnitude <= 1.0f;
    }

    private void EnsureInitialized()
    {
        if (wheelImage != null && wheelImage.texture == null)
        {
            wheelImage.texture = GetSharedWheelTexture();
        }

        if (brightnessSlider != null && !initialized)
        {
            brightnessSlider.onValueChanged.AddListener(OnBrightnessChanged);
        }

        initialized = true;
    }

    private void OnBrightnessChanged(float value)
    {
        brightness = Mathf.Clamp01(value);
        RefreshVisuals(true);
    }

    /// <summary>
    /// notify is true only for user-driven changes, so programmatic updates refresh the UI
    /// silently.
    /// </summary>
    private void RefreshVisuals(bool notify)
    {
        Color color = CurrentColor;

        if (swatchImage != null)
        {
            swatchImage.color = color;
        }

        if (hexReadout != null)
        {
            hexReadout.text = FormatHex(color);
        }

        if (brightnessSlider != null)
        {
            brightnessSlider.SetValueWithoutNotify(brightness);
        }

        UpdateHandle();

        if (notify)
        {
            onColorChanged.Invoke(color);
        }
    }

    private void UpdateHandle()
    {
        if (handleRect == null || wheelRect == null)
        {
            return;
        }

        // This is the inverse of ApplyWheelLocalPoint. With hue 0.25 and saturation 0.5 on a
        // 200x100 rect, the handle goes to (0, 25).
        float angle = hue * Mathf.PI * 2.0f;
        Vector2 halfSize = wheelRect.rect.size * 0.5f;
        handleRect.anchoredPosition = new Vector2(
            Mathf.Cos(angle) * halfSize.x * saturation,
            Mathf.Sin(angle) * halfSize.y * saturation);
    }

    private static string FormatHex(Color color)
    {
        // Converting to Color32 scales each channel to 0–255, so pure red formats as #FF0000.
        Color32 color32 = color;
        return $"#{color32.r:X2}{color32.g:X2}{color32.b:X2}";
    }

    private static Texture2D GetSharedWheelTexture()
    {
        if (sharedWheelTexture != null)
        {
            return sharedWheelTexture;
        }

        Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false, false);
        texture.name = "MenuColorWheelTexture";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;

        // For a size of 192 the center is 95.5, so pixel 0 maps to -1 and pixel 191 maps to 1.
        float center = (TextureSize - 1) * 0.5f;
        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                float normalizedX = (x - center) / center;
                float normalizedY = (y - center) / center;
                float radius = Mathf.Sqrt(normalizedX * normalizedX + normalizedY * normalizedY);
                if (radius > 1.0f)
                {
                    // Pixels outside the unit circle are transparent, which gives the wheel its
                    // round shape.
                    texture.SetPixel(x, y, Color.clear);
                    continue;
                }

                float angle = Mathf.Atan2(normalizedY, normalizedX);
                float normalizedHue = Mathf.Repeat(angle / (Mathf.PI * 2.0f), 1.0f);
                // The texture is always drawn at full brightness, so the brightness slider affects
                // only the swatch and the hex readout.
                Color color = Color.HSVToRGB(normalizedHue, Mathf.Clamp01(radius), 1.0f);
                color.a = 1.0f;
                texture.SetPixel(x, y, color);
            }
        }

        // Uploads the texture without mipmaps and marks it no longer readable, which frees the
        // CPU-side pixel copy once the shared texture is built.
        texture.Apply(false, true);
        sharedWheelTexture = texture;
        return sharedWheelTexture;
    }
}
