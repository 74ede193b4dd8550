/*
 * Stores the player's input choice, keyboard and mouse or controller, in PlayerPrefs and shows a
 * first-run panel that asks for it. Start may first write a device default and then decides
 * whether the panel shows. The select methods save the choice, hide the panel and raise events.
 * The static readers first upgrade values stored under older schema versions, and every save
 * publishes the change on GameEventBus. While the panel shows, a running challenge is paused, and
 * it is resumed later only if this panel paused it.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class FirstRunSetupController : MonoBehaviour
{
    public const string SetupDoneKey = "FirstRunSetupDone";
    public const string InputPreferenceKey = "InputPreference";
    public const string InputPreferenceSchemaKey = "InputPreferenceSchemaVersion";
    /// <summary>
    /// Written with each save; a stored version below this makes
    /// MigrateLegacyInputPreferenceIfNeeded rewrite the value.
    /// </summary>
    private const int CurrentInputPreferenceSchemaVersion = 2;

    [Header("UI")]
    public CanvasGroup panelGroup;
    public bool showIfUnconfigured = false;

    [Header("Events")]
    public UnityEvent onKeyboardMouseSelected;
    public UnityEvent onControllerSelected;

    public bool suppressInXrRuntime = true;
    public bool applyDeviceDefaultWhenUnconfigured = true;

    [Header("Challenge (Optional)")]
    public bool pauseChallengeWhileVisible = true;
    public TesseractChallengeManager challengeManager;

    private bool resumeChallengeOnHide;

    /// <summary>
    /// Visible only when the panel is nearly opaque and catching raycasts; false when no panel is
    /// assigned.
    /// </summary>
    public bool IsVisible => panelGroup != null && panelGroup.alpha > 0.001f && panelGroup.blocksRaycasts;

    private void Awake()
    {
        // Hides the panel before Start decides. resumeChallengeOnHide is still false here, so this
        // call resumes no challenge.
        SetVisible(false);
    }

    private void Start()
    {
        // Read before any default is written below, so the visibility choice at the end uses this
        // earlier value.
        bool done = PlayerPrefs.GetInt(SetupDoneKey, 0) == 1;
        if (!done && applyDeviceDefaultWhenUnconfigured)
        {
            // With XR suppression on and a controller runtime, the written default counts as
            // finished setup. Otherwise only the preference key is written, so
            // HasExplicitPreference stays false.
            ApplyDeviceDefault(markSetupDone: suppressInXrRuntime && IsControllerRuntime());
        }

        if (suppressInXrRuntime && XRRuntimeBootstrap.IsRuntimeLikelyActive())
        {
            SetVisible(false);
            return;
        }

        if (!showIfUnconfigured)
        {
            SetVisible(false);
            return;
        }

        SetVisible(!done);
    }

    public void SelectKeyboardMouse()
    {
        SaveChoice(InputPreference.KeyboardMouse);
        onKeyboardMouseSelected?.Invoke();
    }

    public void SelectController()
    {
        SaveChoice(InputPreference.Controller);
        onControllerSelected?.Invoke();
    }

    public InputPreference GetSavedPreference()
    {
        return GetEffectivePreference();
    }

    public static InputPreference GetEffectivePreference()
    {
        MigrateLegacyInputPreferenceIfNeeded();
        // With no stored key the device default is returned; any stored value other than
        // Controller reads as KeyboardMouse.
        int preferenceValue = PlayerPrefs.GetInt(InputPreferenceKey, (int)ResolveDefaultPreferenceForCurrentDevice());
        return preferenceValue == (int)InputPreference.Controller
            ? InputPreference.Controller
            : InputPreference.KeyboardMouse;
    }

    public static bool HasExplicitPreference()
    {
        MigrateLegacyInputPreferenceIfNeeded();
        // A key written by ApplyDeviceDefault without the done flag does not count as explicit.
        return PlayerPrefs.GetInt(SetupDoneKey, 0) == 1 && PlayerPrefs.HasKey(InputPreferenceKey);
    }

    /// <summary>
    /// Unlike the private overload, this static save always marks setup done but never touches the
    /// panel.
    /// </summary>
    public static void SavePreference(InputPreference preference)
    {
        PlayerPrefs.SetInt(InputPreferenceKey, (int)preference);
        PlayerPrefs.SetInt(SetupDoneKey, 1);
        PlayerPrefs.SetInt(InputPreferenceSchemaKey, CurrentInputPreferenceSchemaVersion);
        PlayerPrefs.Save();
        GameEventBus.PublishInputPreferenceChanged(preference);
    }

    public static void ClearExplicitPreference()
    {
        PlayerPrefs.DeleteKey(InputPreferenceKey);
        PlayerPrefs.DeleteKey(SetupDoneKey);
        PlayerPrefs.DeleteKey(InputPreferenceSchemaKey);
        PlayerPrefs.Save();
        // Listeners receive the preference that GetEffectivePreference now falls back to.
        GameEventBus.PublishInputPreferenceChanged(ResolveDefaultPreferenceForCurrentDevice());
    }

    public static InputPreference ResolveDefaultPreferenceForCurrentDevice()
    {
        return IsControllerRuntime() ? InputPreference.Controller : InputPreference.KeyboardMouse;
    }

    private void SaveChoice(InputPreference preference)
    {
        SavePreference(preference, markSetupDone: true);
    }

    private void ApplyDeviceDefault(bool markSetupDone)
    {
        // Never overwrites an existing value, whether it was an explicit choice or an earlier
        // default.
        if (PlayerPrefs.HasKey(InputPreferenceKey))
        {
            return;
        }

        SavePreference(ResolveDefaultPreferenceForCurrentDevice(), markSetupDone);
    }

    public static bool IsControllerRuntime()
    {
        return XRRuntimeBootstrap.IsRuntimeLikelyActive() || Application.platform == RuntimePlatform.Android;
    }

    private static void MigrateLegacyInputPreferenceIfNeeded()
    {
        if (!PlayerPrefs.HasKey(InputPreferenceKey))
        {
            return;
        }

        // A missing schema key reads as 0. For example, Controller stored with no version on a
        // desktop run outside XR: 0 < 2 and not a controller runtime, so it becomes KeyboardMouse
        // and version 2.
        int schemaVersion = PlayerPrefs.GetInt(InputPreferenceSchemaKey, 0);
        if (schemaVersion >= CurrentInputPreferenceSchemaVersion)
        {
            return;
        }

        // Keep Controller preferences on controller runtimes, but migrate desktop runs
        // back to Keyboard + Mouse.
        if (PlayerPrefs.GetInt(InputPreferenceKey, 0) == (int)InputPreference.Controller && !IsControllerRuntime())
        {
            PlayerPrefs.SetInt(InputPreferenceKey, (int)InputPreference.KeyboardMouse);
        }

        // Stamping the version makes later reads skip the migration until the keys are cleared.
        PlayerPrefs.SetInt(InputPreferenceSchemaKey, CurrentInputPreferenceSchemaVersion);
        PlayerPrefs.Save();
    }

    private void SavePreference(InputPreference preference, bool markSetupDone)
    {
        PlayerPrefs.SetInt(InputPreferenceKey, (int)preference);
        if (markSetupDone)
        {
            PlayerPrefs.SetInt(SetupDoneKey, 1);
        }
        PlayerPrefs.SetInt(InputPreferenceSchemaKey, CurrentInputPreferenceSchemaVersion);
        PlayerPrefs.Save();

        GameEventBus.PublishInputPreferenceChanged(preference);
        // Only a completed setup hides the panel, which also resumes a challenge this panel
        // paused.
        if (markSetupDone)
        {
            SetVisible(false);
        }
    }

    private void SetVisible(bool visible)
    {
        if (panelGroup == null) return;

        panelGroup.alpha = visible ? 1f : 0f;
        panelGroup.interactable = visible;
        panelGroup.blocksRaycasts = visible;

        if (!pauseChallengeWhileVisible)
        {
            return;
        }

        if (challengeManager == null)
        {
            // Looked up lazily and cached in the field, so the scene search repeats only until a
            // manager is found.
            challengeManager = FindObjectOfType<TesseractChallengeManager>();
        }

        if (challengeManager == null)
        {
            return;
        }

        if (visible)
        {
            if (challengeManager.State == ChallengeState.Playing)
            {
                challengeManager.PauseChallenge();
                // Records that this panel did the pausing, so hiding never resumes a challenge
                // paused by something else.
                resumeChallengeOnHide = true;
            }
            else
            {
                resumeChallengeOnHide = false;
            }
        }
        else
        {
            // The challenge must also still be Paused, so one that changed state in the meantime
            // is left alone.
            if (resumeChallengeOnHide &&
                challengeManager.State == ChallengeState.Paused)
            {
                challengeManager.ResumeChallenge();
            }

            resumeChallengeOnHide = false;
        }
    }
}
