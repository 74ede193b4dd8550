/*
 * Connects two buttons and a status label to a FirstRunSetupController, falling back to one on the
 * same GameObject. Each click forwards the choice to the controller and then rewrites the label
 * from the saved preference.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FirstRunSetupUIBinder : MonoBehaviour
{
    public FirstRunSetupController setupController;
    public Button keyboardMouseButton;
    public Button controllerButton;
    public TMP_Text statusText;

    /// <summary>
    /// Runs in the editor when the component is added or reset, so the reference is filled in
    /// there.
    /// </summary>
    private void Reset()
    {
        if (setupController == null)
        {
            setupController = GetComponent<FirstRunSetupController>();
        }
    }

    private void Start()
    {
        if (setupController == null)
        {
            setupController = GetComponent<FirstRunSetupController>();
        }

        if (keyboardMouseButton != null)
        {
            keyboardMouseButton.onClick.AddListener(SelectKeyboardMouse);
        }

        if (controllerButton != null)
        {
            controllerButton.onClick.AddListener(SelectController);
        }

        RefreshStatus();
    }

    private void SelectKeyboardMouse()
    {
        setupController?.SelectKeyboardMouse();
        RefreshStatus();
    }

    private void SelectController()
    {
        setupController?.SelectController();
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        if (statusText == null || setupController == null)
        {
            return;
        }

        InputPreference saved = setupController.GetSavedPreference();
        InputPreference defaultPreference = FirstRunSetupController.ResolveDefaultPreferenceForCurrentDevice();
        // The label shows the saved choice, while the bracketed part reflects only this device's
        // default. On Android with a keyboard choice it reads "Current: Keyboard + Mouse (device
        // default)".
        string label = saved == InputPreference.Controller ? "Controller / Gamepad / XR" : "Keyboard + Mouse";
        string scheme = defaultPreference == InputPreference.Controller ? "device default" : "desktop default";
        statusText.text = "Current: " + label + " (" + scheme + ")";
    }
}
