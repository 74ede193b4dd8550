/*
 * Pushes startup values from a VisualSettingsConfig into the theme and shading managers, once in
 * Start and again from the context menu.
 */
using UnityEngine;

public class VisualSettingsApplier : MonoBehaviour
{
    public VisualSettingsConfig settingsConfig;
    public ThemeManager themeManager;
    public ShadingManager shadingManager;

    void Start()
    {
        Apply();
    }

    [ContextMenu("Apply Visual Settings")]
    public void Apply()
    {
        // Without a config nothing changes, and a missing manager only skips its own part.
        if (settingsConfig == null)
            return;

        if (themeManager != null)
        {
            themeManager.ApplyTheme(settingsConfig.initialThemeIndex);
            themeManager.SetHighContrast(settingsConfig.enableHighContrastOnStart);
        }

        if (shadingManager != null)
        {
            shadingManager.SetShadingEnabled(settingsConfig.smoothShading);
        }
    }
}
