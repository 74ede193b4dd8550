/*
 * Hooks this component's UI handlers to the static GameEventBus events while it is enabled and
 * unhooks them when disabled, so only an active UIManager reacts to bus events.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public partial class UIManager : MonoBehaviour
{
    private void OnEnable()
    {
        GameEventBus.MessageRequested += ShowMessage;
        GameEventBus.ModeChanged += OnModeChanged;
        GameEventBus.ShapeLoaded += OnShapeLoaded;
        GameEventBus.InputPreferenceChanged += OnInputPreferenceChanged;
    }

    private void OnDisable()
    {
        // Each handler must be removed here, because a static event keeps its subscribers
        // referenced and would still call them after disabling.
        GameEventBus.MessageRequested -= ShowMessage;
        GameEventBus.ModeChanged -= OnModeChanged;
        GameEventBus.ShapeLoaded -= OnShapeLoaded;
        GameEventBus.InputPreferenceChanged -= OnInputPreferenceChanged;
        UnbindControlsContextListener();
    }
}
