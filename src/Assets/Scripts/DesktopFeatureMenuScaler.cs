/*
 * Keeps every assigned menu frame at one shared width within the configured range. The width is
 * read lazily from the first frame or the default, and only SetMenuWidth changes it, and only
 * while the component is enabled.
 */
using UnityEngine;

public sealed class DesktopFeatureMenuScaler : MonoBehaviour
{
    public RectTransform[] menuFrames;
    public float minWidth = 420f;
    public float maxWidth = 900f;
    public float defaultWidth = 540f;

    /// <summary>
    /// Negative means not yet known, and the getter fills it on first read.
    /// </summary>
    private float currentWidth = -1f;

    public float CurrentWidth
    {
        get
        {
            if (currentWidth <= 0f)
            {
                RectTransform first = menuFrames != null && menuFrames.Length > 0 ? menuFrames[0] : null;
                currentWidth = first != null && first.sizeDelta.x > 1f ? first.sizeDelta.x : defaultWidth;
            }

            return currentWidth;
        }
    }

    public void SetMenuWidth(float width)
    {
        if (!enabled)
        {
            return;
        }

        // Max guards an inverted range: with minWidth 500 and maxWidth 400, every width clamps to
        // 500.
        currentWidth = Mathf.Clamp(width, minWidth, Mathf.Max(minWidth, maxWidth));
        if (menuFrames == null)
        {
            return;
        }

        for (int i = 0; i < menuFrames.Length; i++)
        {
            if (menuFrames[i] != null)
            {
                menuFrames[i].sizeDelta = new Vector2(currentWidth, menuFrames[i].sizeDelta.y);
            }
        }
    }
}
