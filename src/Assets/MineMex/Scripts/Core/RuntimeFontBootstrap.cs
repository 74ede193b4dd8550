/*
 * Before the first scene loads, this code makes sure TMP has a settings instance and a default
 * font asset, choosing the font from a chain of fallbacks. If a font is found, it spawns one
 * persistent helper object. Each frame until its deadline, the helper gives that font, or whatever
 * default is current, to every TMP text, input text and placeholder that has no font.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// TMP font safety net.
/// It assigns TMP_Settings.defaultFontAsset before scene scripts/canvases need it,
/// then for a few seconds assigns that font to any TMP_Text/InputField text that has none.
/// </summary>
public static class RuntimeTMPSettingsBootstrap
{
    /// <summary>
    /// Set once the helper exists, so later calls to EnsureFontApplier cannot spawn a second one;
    /// being static, it lasts as long as the loaded domain.
    /// </summary>
    static bool applierSpawned;

    /// <summary>
    /// BeforeSceneLoad runs this before the first scene's objects wake, so text in that scene can
    /// already find the default font.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void EnsureSettings()
    {
        // Any exception, from reflection or font creation alike, becomes one warning naming the
        // exception type, and startup continues.
        try
        {
            // If no settings asset is found, a blank instance is written into TMP_Settings'
            // private static s_Instance field by reflection. If that field is missing, the
            // null-conditional call skips the write without error.
            if (TMP_Settings.GetSettings() == null)
            {
                TMP_Settings settings = ScriptableObject.CreateInstance<TMP_Settings>();
                typeof(TMP_Settings)
                    .GetField("s_Instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                    ?.SetValue(null, settings);
            }

            TMP_FontAsset fallbackFont = TMP_Settings.GetFontAsset();
            if (fallbackFont == null)
            {
                fallbackFont = ResolveRuntimeFont();
            }

            if (fallbackFont != null)
            {
                TMP_Settings.defaultFontAsset = fallbackFont;
            }

            // This is called even with a null font, in which case EnsureFontApplier returns
            // without doing anything.
            EnsureFontApplier(fallbackFont);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("RuntimeTMPSettingsBootstrap: failed to initialize TMP settings (" + e.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Tries four sources in order and returns the first that gives a font asset: the Resources
    /// asset TMP_RuntimeFallback, TMP's LiberationSans SDF path, a dynamic font from the first
    /// available of three OS families, and Unity's built-in legacy runtime font. Returns null only
    /// when every step fails.
    /// </summary>
    static TMP_FontAsset ResolveRuntimeFont()
    {
        TMP_FontAsset font = Resources.Load<TMP_FontAsset>("TMP_RuntimeFallback");
        if (font != null)
        {
            return font;
        }

        font = Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
        if (font != null)
        {
            return font;
        }

        Font osFont = Font.CreateDynamicFontFromOSFont(new string[] { "Arial", "Helvetica", "Liberation Sans" }, 16);
        if (osFont != null)
        {
            // If building from the OS font fails, the method falls through to the legacy font
            // instead of stopping.
            try
            {
                font = TMP_FontAsset.CreateFontAsset(osFont);
                if (font != null)
                {
                    return font;
                }
            }
            catch
            {
                font = null;
            }
        }

        Font legacyFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (legacyFont == null)
        {
            return null;
        }

        try
        {
            return TMP_FontAsset.CreateFontAsset(legacyFont);
        }
        catch
        {
            return null;
        }
    }

    static void EnsureFontApplier(TMP_FontAsset font)
    {
        if (applierSpawned || font == null)
        {
            return;
        }

        GameObject go = new GameObject("RuntimeTMPFontApplier");
        // The object survives scene loads, so scenes loaded before the deadline are also patched.
        Object.DontDestroyOnLoad(go);
        RuntimeTMPFontApplier applier = go.AddComponent<RuntimeTMPFontApplier>();
        // Eight seconds is requested here; Initialize raises any duration below one second to one.
        applier.Initialize(font, 8.0f);
        applierSpawned = true;
    }

    class RuntimeTMPFontApplier : MonoBehaviour
    {
        TMP_FontAsset fallbackFont;
        /// <summary>
        /// This uses real time, so a zero timeScale does not stretch the window.
        /// </summary>
        float stopTime;

        public void Initialize(TMP_FontAsset font, float durationSeconds)
        {
            fallbackFont = font;
            // Example: at 0.5 s real time with 8, it stops at 8.5 s; a request of 0.2 gives 1.5 s.
            stopTime = Time.realtimeSinceStartup + Mathf.Max(1.0f, durationSeconds);
        }

        void Update()
        {
            // The current default is read every frame, so a default set later by other code takes
            // precedence over the font passed in.
            TMP_FontAsset font = TMP_Settings.defaultFontAsset != null ? TMP_Settings.defaultFontAsset : fallbackFont;
            if (font == null)
            {
                Destroy(gameObject);
                return;
            }

            // Fonts are applied before the deadline check, so the last frame still gets a pass.
            ApplyMissingFonts(font);

            if (Time.realtimeSinceStartup >= stopTime)
            {
                Destroy(gameObject);
            }
        }

        static void ApplyMissingFonts(TMP_FontAsset font)
        {
            if (font == null)
            {
                return;
            }

            // Inactive objects are included so hidden panels are patched before they appear; this
            // scene-wide search repeats every frame while the helper lives.
            TMP_Text[] texts = Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text text = texts[i];
                // Only texts with no font are changed; a font that is already assigned is never
                // overridden.
                if (text == null || text.font != null)
                {
                    continue;
                }

                text.font = font;
            }

            TMP_InputField[] inputs = Object.FindObjectsByType<TMP_InputField>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < inputs.Length; i++)
            {
                TMP_InputField input = inputs[i];
                if (input == null)
                {
                    continue;
                }

                if (input.textComponent != null && input.textComponent.font == null)
                {
                    input.textComponent.font = font;
                }

                // The placeholder is patched only when it is a TMP_Text; other Graphic types are
                // skipped.
                TMP_Text placeholder = input.placeholder as TMP_Text;
                if (placeholder != null && placeholder.font == null)
                {
                    placeholder.font = font;
                }
            }
        }
    }
}
