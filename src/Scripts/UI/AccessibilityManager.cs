/*
 * Reads saved accessibility settings, snapshots the original font sizes and motion speeds of
 * matching scene objects, including inactive ones, and writes scaled values computed from those
 * snapshots. Because every apply multiplies the stored original rather than the current value,
 * repeated or toggled settings never compound. Each public setter applies its own setting and then
 * saves all three, while ApplyAll applies and saves everything. Objects that appear after caching
 * stay untouched until a Refresh context menu entry or an empty cache triggers a new scan.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

/// <summary>
/// 无障碍管理器。
/// 负责字体缩放、动作降级与高对比模式，并统一写入本地配置。
/// </summary>
public class AccessibilityManager : MonoBehaviour
{
    private const string FontScaleKey = "Accessibility.FontScale";
    private const string ReducedMotionKey = "Accessibility.ReducedMotion";
    private const string HighContrastKey = "Accessibility.HighContrast";

    [Header("Settings")]
    public bool applyOnStart = true;
    public float fontScale = 1f;
    public float reducedMotionMultiplier = 0.35f;

    [Header("References")]
    public ThemeManager themeManager;

    public bool reducedMotion;
    public bool highContrast;

    /// <summary>
    /// Keys are components and values their originals as first seen; entries for destroyed objects
    /// remain but are skipped on apply.
    /// </summary>
    private readonly Dictionary<TMP_Text, float> baseFontSizes = new Dictionary<TMP_Text, float>();
    private readonly Dictionary<TesseractRotator, float> baseAutoRotateSpeeds = new Dictionary<TesseractRotator, float>();
    private readonly Dictionary<OrbitCameraController, float> baseOrbitSensitivities = new Dictionary<OrbitCameraController, float>();
    private readonly Dictionary<TwistorGenerator, float> baseTwistorSpeeds = new Dictionary<TwistorGenerator, float>();
    private readonly Dictionary<CliffordTorusGenerator, float> baseTorusSpeeds = new Dictionary<CliffordTorusGenerator, float>();
    private readonly Dictionary<HopfFibrationGenerator, float> baseHopfSpeeds = new Dictionary<HopfFibrationGenerator, float>();

    private void Start()
    {
        // Loading first lets saved values override the inspector fields, which act as defaults
        // when a key is missing.
        LoadPrefs();
        CacheUITextSizes();
        CacheMotionSources();
        if (applyOnStart)
        {
            ApplyAll();
        }
    }

    [ContextMenu("Apply Accessibility")]
    public void ApplyAll()
    {
        ApplyFontScale();
        ApplyReducedMotion();
        ApplyHighContrast();
        SavePrefs();
    }

    public void SetFontScale(float scale)
    {
        // Keeps text between three quarters and two and a half times its original size.
        fontScale = Mathf.Clamp(scale, 0.75f, 2.5f);
        ApplyFontScale();
        SavePrefs();
    }

    public void SetReducedMotion(bool enabled)
    {
        reducedMotion = enabled;
        ApplyReducedMotion();
        SavePrefs();
    }

    public void SetHighContrast(bool enabled)
    {
        highContrast = enabled;
        ApplyHighContrast();
        SavePrefs();
    }

    [ContextMenu("Refresh Text Cache")]
    public void CacheUITextSizes()
    {
        TMP_Text[] texts = FindObjectsOfType<TMP_Text>(true);
        foreach (TMP_Text text in texts)
        {
            // Existing entries are kept so a rescan after scaling never records an already scaled
            // size as the original: a 20 pt text at scale 1.5 shows 30, a rescan keeps 20, and
            // scale 1.25 then gives 25, not 37.5.
            if (text == null || baseFontSizes.ContainsKey(text))
            {
                continue;
            }

            baseFontSizes[text] = text.fontSize;
        }
    }

    [ContextMenu("Refresh Motion Cache")]
    public void CacheMotionSources()
    {
        CacheRotators();
        CacheOrbitCameras();
        CacheTwistors();
        CacheTori();
        CacheHopf();
    }

    private void ApplyFontScale()
    {
        // Lazy cache for calls that arrive before Start has run.
        if (baseFontSizes.Count == 0)
        {
            CacheUITextSizes();
        }

        foreach (KeyValuePair<TMP_Text, float> pair in baseFontSizes)
        {
            if (pair.Key == null)
            {
                continue;
            }

            pair.Key.fontSize = pair.Value * fontScale;
        }
    }

    private void ApplyReducedMotion()
    {
        // Rescans only when all five caches are empty; if any of them holds entries, new motion
        // sources are not picked up here.
        if (baseAutoRotateSpeeds.Count == 0 &&
            baseOrbitSensitivities.Count == 0 &&
            baseTwistorSpeeds.Count == 0 &&
            baseTorusSpeeds.Count == 0 &&
            baseHopfSpeeds.Count == 0)
        {
            CacheMotionSources();
        }

        // With reduced motion off the multiplier is 1, restoring originals; with it on, a base
        // speed of 0.5 and the default 0.35 becomes 0.175. The clamp keeps a script-set multiplier
        // from speeding things up or reversing them.
        float multiplier = reducedMotion ? Mathf.Clamp01(reducedMotionMultiplier) : 1f;

        foreach (KeyValuePair<TesseractRotator, float> pair in baseAutoRotateSpeeds)
        {
            if (pair.Key != null)
            {
                pair.Key.autoRotateSpeed = pair.Value * multiplier;
            }
        }

        foreach (KeyValuePair<OrbitCameraController, float> pair in baseOrbitSensitivities)
        {
            if (pair.Key != null)
            {
                pair.Key.rotateSensitivity = pair.Value * multiplier;
            }
        }

        foreach (KeyValuePair<TwistorGenerator, float> pair in baseTwistorSpeeds)
        {
            if (pair.Key != null)
            {
                // TwistorGenerator uses this speed for both its flow and its spin, so both slow
                // together.
                pair.Key.rotationSpeed = pair.Value * multiplier;
            }
        }

        foreach (KeyValuePair<CliffordTorusGenerator, float> pair in baseTorusSpeeds)
        {
            if (pair.Key != null)
            {
                pair.Key.rotationSpeed = pair.Value * multiplier;
            }
        }

        foreach (KeyValuePair<HopfFibrationGenerator, float> pair in baseHopfSpeeds)
        {
            if (pair.Key != null)
            {
                pair.Key.rotationSpeed = pair.Value * multiplier;
            }
        }
    }

    private void ApplyHighContrast()
    {
        // Without a ThemeManager the flag is still kept and saved, but nothing visual changes.
        if (themeManager == null)
        {
            return;
        }

        themeManager.SetHighContrast(highContrast);
    }

    private void CacheRotators()
    {
        // The keep-first rule of the text cache applies to all five motion caches as well.
        TesseractRotator[] rotators = FindObjectsOfType<TesseractRotator>(true);
        foreach (TesseractRotator rotator in rotators)
        {
            if (rotator != null && !baseAutoRotateSpeeds.ContainsKey(rotator))
            {
                baseAutoRotateSpeeds[rotator] = rotator.autoRotateSpeed;
            }
        }
    }

    private void CacheOrbitCameras()
    {
        OrbitCameraController[] controllers = FindObjectsOfType<OrbitCameraController>(true);
        foreach (OrbitCameraController controller in controllers)
        {
            if (controller != null && !baseOrbitSensitivities.ContainsKey(controller))
            {
                baseOrbitSensitivities[controller] = controller.rotateSensitivity;
            }
        }
    }

    private void CacheTwistors()
    {
        TwistorGenerator[] generators = FindObjectsOfType<TwistorGenerator>(true);
        foreach (TwistorGenerator generator in generators)
        {
            if (generator != null && !baseTwistorSpeeds.ContainsKey(generator))
            {
                baseTwistorSpeeds[generator] = generator.rotationSpeed;
            }
        }
    }

    private void CacheTori()
    {
        CliffordTorusGenerator[] generators = FindObjectsOfType<CliffordTorusGenerator>(true);
        foreach (CliffordTorusGenerator generator in generators)
        {
            if (generator != null && !baseTorusSpeeds.ContainsKey(generator))
            {
                baseTorusSpeeds[generator] = generator.rotationSpeed;
            }
        }
    }

    private void CacheHopf()
    {
        HopfFibrationGenerator[] generators = FindObjectsOfType<HopfFibrationGenerator>(true);
        foreach (HopfFibrationGenerator generator in generators)
        {
            if (generator != null && !baseHopfSpeeds.ContainsKey(generator))
            {
                baseHopfSpeeds[generator] = generator.rotationSpeed;
            }
        }
    }

    private void SavePrefs()
    {
        PlayerPrefs.SetFloat(FontScaleKey, fontScale);
        // Booleans are stored as 1 or 0 and read back by comparing to 1.
        PlayerPrefs.SetInt(ReducedMotionKey, reducedMotion ? 1 : 0);
        PlayerPrefs.SetInt(HighContrastKey, highContrast ? 1 : 0);
        // Save flushes to persistent storage instead of waiting for the application to exit.
        PlayerPrefs.Save();
    }

    private void LoadPrefs()
    {
        fontScale = PlayerPrefs.GetFloat(FontScaleKey, fontScale);
        // Any stored integer other than 1 reads as false.
        reducedMotion = PlayerPrefs.GetInt(ReducedMotionKey, reducedMotion ? 1 : 0) == 1;
        highContrast = PlayerPrefs.GetInt(HighContrastKey, highContrast ? 1 : 0) == 1;
    }

    private void OnValidate()
    {
        // Keeps inspector edits within the same range that SetFontScale enforces.
        fontScale = Mathf.Clamp(fontScale, 0.75f, 2.5f);
        reducedMotionMultiplier = Mathf.Clamp(reducedMotionMultiplier, 0f, 1f);
    }
}
