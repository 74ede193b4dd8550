/*
 * This component shows and hides a settings panel through a CanvasGroup when the toggle key is
 * pressed. Opening pauses the challenge, and closing resumes it only if it is still paused. Public
 * setters for UI hooks clamp values and pass them on: volume, rotation speed, mouse sensitivity
 * and practice mode. They also save the input preference and publish a status message. Overlay
 * references left unassigned are found in the scene on demand, so an open overlay can block the
 * panel from opening.
 */
using UnityEngine;

public class SettingsPanelController : MonoBehaviour
{
    [Header("UI")]
    public CanvasGroup panelGroup;
    public KeyCode toggleKey = KeyCode.Escape;
    public bool startHidden = true;

    [Header("References")]
    public RotationPlaneInput rotationInput;
    public OrbitCameraController orbitCamera;
    public TesseractChallengeManager challengeManager;
    public FirstRunSetupController firstRunSetup;
    public OnboardingOverlayController onboardingOverlay;
    public ShapeSelectorOverlayController shapeSelector;
    public SelbeDexStartupIntro startupIntro;

    /// <summary>
    /// Changed only through SetOpen.
    /// </summary>
    public bool IsOpen { get; private set; }

    void Start()
    {
        if (startHidden)
        {
            SetOpen(false);
        }
    }

    /// <summary>
    /// Checks run in order: key pressed this frame, the frame not already claimed by UI, no text
    /// field focused, and, only when opening, no blocking overlay. Closing is allowed even while an
    /// overlay is open.
    /// </summary>
    void Update()
    {
        if (!Input.GetKeyDown(toggleKey))
        {
            return;
        }

        if (UiInputGate.WasConsumedThisFrame || UiPointerGuard.IsTextInputFocused())
        {
            return;
        }

        if (!IsOpen && HasBlockingOverlayOpen())
        {
            return;
        }

        // Claiming the frame before toggling lets other handlers that check UiInputGate ignore
        // this same key press.
        UiInputGate.ConsumeCurrentFrame();

        SetOpen(!IsOpen);
    }

    public void SetOpen(bool open)
    {
        IsOpen = open;

        if (panelGroup != null)
        {
            panelGroup.alpha = open ? 1f : 0f;
            panelGroup.interactable = open;
            // While hidden, the group stops raycasts, so clicks pass through to the scene behind
            // it.
            panelGroup.blocksRaycasts = open;
        }

        if (challengeManager != null)
        {
            if (open)
            {
                challengeManager.PauseChallenge();
            }
            else if (challengeManager.State == ChallengeState.Paused)
            {
                challengeManager.ResumeChallenge();
            }
        }
    }

    public void SetMasterVolume(float normalized)
    {
        // AudioListener.volume is global; for example, 1.4 becomes 1 and -0.2 becomes 0.
        AudioListener.volume = Mathf.Clamp01(normalized);
    }

    public void SetRotationSensitivity(float radiansPerSecond)
    {
        if (rotationInput != null)
        {
            // Negative speeds become 0; there is no upper limit, and the mouse setter below works
            // the same way.
            rotationInput.radiansPerSecond = Mathf.Max(0f, radiansPerSecond);
        }
    }

    public void SetMouseSensitivity(float sensitivity)
    {
        if (orbitCamera != null)
        {
            orbitCamera.rotateSensitivity = Mathf.Max(0f, sensitivity);
        }
    }

    public void SelectKeyboardMouseControls()
    {
        SaveInputPreference(InputPreference.KeyboardMouse);
    }

    public void SelectControllerControls()
    {
        SaveInputPreference(InputPreference.Controller);
    }

    public void SetPracticeMode(bool enabled)
    {
        if (challengeManager != null)
        {
            challengeManager.SetPracticeMode(enabled, false);
        }
    }

    public void OpenGuide()
    {
        // References are resolved first, so the guide opens even when startupIntro was not
        // assigned in the inspector.
        ResolveOverlayReferences();

        if (startupIntro != null)
        {
            startupIntro.ShowGuideFromBeginning();
        }
    }

    bool HasBlockingOverlayOpen()
    {
        ResolveOverlayReferences();

        return (firstRunSetup != null && firstRunSetup.IsVisible) ||
               (onboardingOverlay != null && onboardingOverlay.IsVisible) ||
               (startupIntro != null && startupIntro.IsBlockingMenu) ||
               (shapeSelector != null && shapeSelector.IsOpen);
    }

    /// <summary>
    /// Only null references are searched for, and inactive objects count. A reference that is still
    /// missing is searched for again on every later call.
    /// </summary>
    void ResolveOverlayReferences()
    {
        if (firstRunSetup == null)
        {
            firstRunSetup = FindObjectOfType<FirstRunSetupController>(true);
        }

        if (onboardingOverlay == null)
        {
            onboardingOverlay = FindObjectOfType<OnboardingOverlayController>(true);
        }

        if (shapeSelector == null)
        {
            shapeSelector = FindObjectOfType<ShapeSelectorOverlayController>(true);
        }

        if (startupIntro == null)
        {
            startupIntro = FindObjectOfType<SelbeDexStartupIntro>(true);
        }
    }

    /// <summary>
    /// The choice is saved through FirstRunSetupController, and a message matching it is published
    /// on the event bus.
    /// </summary>
    static void SaveInputPreference(InputPreference preference)
    {
        FirstRunSetupController.SavePreference(preference);
        GameEventBus.PublishMessage(preference == InputPreference.Controller
            ? "Controls set to Controller / Gamepad / XR."
            : "Controls set to Keyboard + Mouse. Bluetooth keyboards work through the same bindings.");
    }
}
