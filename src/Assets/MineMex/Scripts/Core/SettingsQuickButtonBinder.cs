/*
 * At Start, up to eight optional buttons are wired to fixed presets on a SettingsPanelController,
 * taken from the same GameObject when none is assigned. Volume is set to 0.5 or 1, rotation to 1.0
 * or 2.4, mouse to 110 or 230, and practice mode on or off.
 */
using UnityEngine;
using UnityEngine.UI;

public class SettingsQuickButtonBinder : MonoBehaviour
{
    public SettingsPanelController settings;
    public Button volume50Button;
    public Button volume100Button;
    public Button rotationSlowButton;
    public Button rotationFastButton;
    public Button mouseSlowButton;
    public Button mouseFastButton;
    public Button practiceOnButton;
    public Button practiceOffButton;

    void Start()
    {
        if (settings == null)
        {
            settings = GetComponent<SettingsPanelController>();
        }

        // Each lambda reads the field when clicked and uses ?., so with no controller a click does
        // nothing instead of throwing.
        Bind(volume50Button, () => settings?.SetMasterVolume(0.5f));
        Bind(volume100Button, () => settings?.SetMasterVolume(1f));
        Bind(rotationSlowButton, () => settings?.SetRotationSensitivity(1.0f));
        Bind(rotationFastButton, () => settings?.SetRotationSensitivity(2.4f));
        Bind(mouseSlowButton, () => settings?.SetMouseSensitivity(110f));
        Bind(mouseFastButton, () => settings?.SetMouseSensitivity(230f));
        Bind(practiceOnButton, () => settings?.SetPracticeMode(true));
        Bind(practiceOffButton, () => settings?.SetPracticeMode(false));
    }

    static void Bind(Button button, UnityEngine.Events.UnityAction action)
    {
        if (button == null)
        {
            return;
        }

        // AddListener appends to any listeners set in the inspector rather than replacing them.
        button.onClick.AddListener(action);
    }
}
