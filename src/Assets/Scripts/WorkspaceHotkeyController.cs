/*
 * Each frame, turns single key presses into the same toggle flips and button clicks the UI offers,
 * into edge, wander and surface changes on the selected shape through GeometryManager, and into
 * UIManager environment shortcuts. Update does nothing in a frame when UI already consumed input,
 * a text field is focused, or a blocking overlay is visible. Overlay references are looked up in
 * the scene until they are found. GeometryManager is looked up on demand, and a message is
 * published when none exists. Missing or non-interactable toggles and buttons make their keys do
 * nothing.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Global keyboard shortcuts for shape configuration and workspace actions.
///
/// Shape shortcuts reuse the same visible controls as the UI so one action cannot
/// drift from the other. Text fields keep priority while focused so typing into a
/// text field does not trigger shortcuts.
///
/// Shortcuts are blocked while FirstRunSetup, Onboarding, Settings, ShapeSelector, or SelbeDexStartupIntro is shown. These references are resolved lazily.
/// </summary>
public class WorkspaceHotkeyController : MonoBehaviour
{
  [Header("Geometry")]
  public GeometryManager geometryManager;
  public UIManager uiManager;

  [Header("Toggle References")]
  public Toggle vertexToggle;
  public Toggle edgeToggle;
  public Toggle faceToggle;
  public Toggle numberingToggle;
  public Toggle shadingToggle;
  public Toggle highContrastToggle;
  public Toggle psychedelicModeToggle;

  [Header("Button References")]
  public Button resetButton;
  public Button selectPreviousShapeButton;
  public Button selectNextShapeButton;
  public Button demoPreviousButton;
  public Button demoNextButton;
  public Button demoApplyButton;

  [Header("Modal Blockers")]
  public FirstRunSetupController firstRunSetup;
  public OnboardingOverlayController onboardingOverlay;
  public SettingsPanelController settingsPanel;
  public ShapeSelectorOverlayController shapeSelector;
  public SelbeDexStartupIntro startupIntro;

  private void Start()
  {
    ResolveOverlayReferences();
  }

  private void Update()
  {
    // If any gate is true, every shortcut is skipped for the frame, the function keys included.
    if (UiInputGate.WasConsumedThisFrame || UiPointerGuard.IsTextInputFocused() || HasBlockingOverlayOpen())
    {
      return;
    }

    // Each key is tested on its own, so several keys pressed in one frame all run, in the order
    // written here.
    if (Input.GetKeyDown(KeyCode.V))
    {
      FlipToggle(vertexToggle);
    }

    if (Input.GetKeyDown(KeyCode.G))
    {
      ToggleSelectedEdgesVisibleShortcut();
    }

    if (Input.GetKeyDown(KeyCode.F))
    {
      FlipToggle(faceToggle);
    }

    if (Input.GetKeyDown(KeyCode.N))
    {
      FlipToggle(numberingToggle);
    }

    if (Input.GetKeyDown(KeyCode.H))
    {
      FlipToggle(highContrastToggle);
    }

    if (Input.GetKeyDown(KeyCode.P))
    {
      FlipToggle(psychedelicModeToggle);
    }

    if (Input.GetKeyDown(KeyCode.Alpha6))
    {
      ToggleSelectedSmoothSurfaceShortcut();
    }

    if (Input.GetKeyDown(KeyCode.Alpha7))
    {
      ToggleSelectedEdgePulseShortcut();
    }

    if (Input.GetKeyDown(KeyCode.Alpha8))
    {
      ToggleSelectedSpectrumEdgesShortcut();
    }

    if (Input.GetKeyDown(KeyCode.Alpha9))
    {
      ToggleSelectedWanderShortcut();
    }

    if (Input.GetKeyDown(KeyCode.F5))
    {
      uiManager?.OpenEditObjectsFromMainMenu();
    }

    if (Input.GetKeyDown(KeyCode.F6))
    {
      // Holding either Shift key with F6 pins the selection instead of saving a preset.
      if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
      {
        uiManager?.PinSelectedForEnvironmentShortcut();
      }
      else
      {
        uiManager?.SaveCurrentEnvironmentPresetShortcut();
      }
    }

    if (Input.GetKeyDown(KeyCode.F7))
    {
      uiManager?.RestoreNextEnvironmentPresetShortcut();
    }

    if (Input.GetKeyDown(KeyCode.Space))
    {
      // Invoking onClick runs the same listeners as a mouse click, but only when the button is
      // interactable.
      ClickButton(resetButton);
    }

    if (Input.GetKeyDown(KeyCode.LeftBracket))
    {
      ClickButton(selectPreviousShapeButton);
    }

    if (Input.GetKeyDown(KeyCode.RightBracket))
    {
      ClickButton(selectNextShapeButton);
    }

    if (Input.GetKeyDown(KeyCode.Comma))
    {
      ClickButton(demoPreviousButton);
    }

    if (Input.GetKeyDown(KeyCode.Period))
    {
      ClickButton(demoNextButton);
    }
  }

  /// <summary>
  /// Applies the continuous smooth surface preset to the selected shape.
  /// </summary>
  public void ToggleSelectedSmoothSurfaceShortcut()
  {
    if (!ResolveGeometryManager())
    {
      return;
    }

    // Unlike the other shape shortcuts, no current state is read first, so each press of 6 applies
    // the preset again.
    geometryManager.ApplyContinuousSmoothPreset();
  }

  public void ToggleSelectedEdgePulseShortcut()
  {
    ToggleSelectedEdgeEffect(EdgeColorEffectMode.SolidStrobe);
  }

  public void ToggleSelectedSpectrumEdgesShortcut()
  {
    ToggleSelectedEdgeEffect(EdgeColorEffectMode.RainbowEdges);
  }

  public void ToggleSelectedWanderShortcut()
  {
    if (!ResolveGeometryManager())
    {
      return;
    }

    // Reads the selected shape's wander flag and sets its inverse.
    geometryManager.SetSelectionAutoRotateWander(!geometryManager.GetSelectedShapeAutoRotateWander());
  }

  /// <summary>
  /// True while any full-screen modal owns input. Used as the “should not toggle UI” gate during startup, setup, onboarding, settings, and shape selection.
  /// </summary>
  public bool HasBlockingOverlayOpen()
  {
    // Runs on every call, so overlays created after Start are still found; each reference that is
    // still null costs a scene search every frame.
    ResolveOverlayReferences();
    return (firstRunSetup != null && firstRunSetup.IsVisible) ||
           (onboardingOverlay != null && onboardingOverlay.IsVisible) ||
           (settingsPanel != null && settingsPanel.IsOpen) ||
           (shapeSelector != null && shapeSelector.IsOpen) ||
           (startupIntro != null && startupIntro.IsPresenting);
  }

  public void ToggleSelectedEdgesVisibleShortcut()
  {
    // An assigned edge toggle takes priority so the key and the UI stay in sync. If that toggle is
    // not interactable, G does nothing and does not fall back to GeometryManager.
    if (edgeToggle != null)
    {
      FlipToggle(edgeToggle);
      return;
    }

    if (!ResolveGeometryManager())
    {
      return;
    }

    geometryManager.SetSelectionEdgesVisible(!geometryManager.GetSelectedShapeEdgesVisible());
  }

  private void ResolveOverlayReferences()
  {
    if (firstRunSetup == null)
    {
      // Passing true also finds controllers on inactive objects, so hidden overlays are still
      // tracked.
      firstRunSetup = FindObjectOfType<FirstRunSetupController>(true);
    }

    if (onboardingOverlay == null)
    {
      onboardingOverlay = FindObjectOfType<OnboardingOverlayController>(true);
    }

    if (settingsPanel == null)
    {
      settingsPanel = FindObjectOfType<SettingsPanelController>(true);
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

  private bool ResolveGeometryManager()
  {
    if (geometryManager == null)
    {
      // Without includeInactive, only a GeometryManager on an active object is found.
      geometryManager = FindObjectOfType<GeometryManager>();
    }

    if (geometryManager != null)
    {
      return true;
    }

    // Published only when no active GeometryManager exists, and published again on every such
    // shortcut press.
    GameEventBus.PublishMessage("Select an object before using shape feature shortcuts.");
    return false;
  }

  private void ToggleSelectedEdgeEffect(EdgeColorEffectMode mode)
  {
    if (!ResolveGeometryManager())
    {
      return;
    }

    // If the current mode equals the requested one, the effect turns off; otherwise the requested
    // mode replaces it. For example, pressing 8 while SolidStrobe is on switches to RainbowEdges,
    // and pressing 8 again turns the effect off.
    EdgeColorEffectMode nextMode = geometryManager.GetSelectedShapeEdgeColorEffectMode() == mode
      ? EdgeColorEffectMode.Off
      : mode;
    geometryManager.SetSelectionEdgeColorEffectMode(nextMode);
  }

  private static void FlipToggle(Toggle toggle)
  {
    if (toggle != null && toggle.interactable)
    {
      // Setting isOn raises the toggle's onValueChanged when the value changes, so the same
      // listeners run as for a click.
      toggle.isOn = !toggle.isOn;
    }
  }

  private static void ClickButton(Button button)
  {
    if (button != null && button.interactable)
    {
      button.onClick.Invoke();
    }
  }

  private static bool IsInputFieldFocused()
  {
    return UiPointerGuard.IsTextInputFocused();
  }
}
