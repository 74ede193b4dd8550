/*
 * Hides the scene's UI for an unobstructed view and later restores it. A key press in Update or a
 * call to SetFocusView goes through ApplyFocusView, which records each canvas's enabled flag, the
 * label visibility and the overlay state before switching them off, and writes those values back
 * on exit. Exit restores only what the last entry recorded.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class FocusViewController : MonoBehaviour
{
    public bool startInFocusView = false;

    [Header("Input")]
    public KeyCode toggleKey = KeyCode.F1;

    [Header("Targets")]
    public Toggle focusToggle;
    public LabelManager labelManager;
    public OverlayManager overlayManager;
    public List<Canvas> excludedCanvases = new List<Canvas>();

    [Header("Behavior")]
    public bool hideAllCanvases = true;
    public bool hideLabels = true;
    public bool hideOverlays = true;
    public bool publishMessages = true;

    /// <summary>
    /// Maps each canvas disabled on entry to the enabled flag it had, so a canvas that was already
    /// off stays off after exit.
    /// </summary>
    private readonly Dictionary<Canvas, bool> canvasStates = new Dictionary<Canvas, bool>();
    private bool cachedLabelsVisible = true;
    private bool cachedOverlaysActive = false;

    public bool IsFocusViewEnabled { get; private set; }

    private void Start()
    {
        // Passing notify as false means the initial state posts no message. If startInFocusView is
        // false, the early return only syncs the toggle.
        ApplyFocusView(startInFocusView, true, false);
    }

    private void Update()
    {
        // Skipping input while a text field has focus stops typing the toggle key from switching
        // the view.
        if (UiPointerGuard.IsTextInputFocused())
            return;

        if (Input.GetKeyDown(toggleKey))
        {
            SetFocusView(!IsFocusViewEnabled);
        }
    }

    public void SetFocusView(bool enabled)
    {
        ApplyFocusView(enabled, true, true);
    }

    private void ApplyFocusView(bool enabled, bool syncToggle, bool notify)
    {
        // Requesting the current state does not enter again, which would overwrite the cached
        // values with already-hidden ones.
        if (enabled == IsFocusViewEnabled)
        {
            if (syncToggle)
                SyncToggle(enabled);
            return;
        }

        IsFocusViewEnabled = enabled;

        if (enabled)
        {
            EnterFocusView();
        }
        else
        {
            ExitFocusView();
        }

        if (syncToggle)
            SyncToggle(enabled);

        if (notify && publishMessages)
        {
            GameEventBus.PublishMessage(enabled
                ? $"Focus view enabled. Press {toggleKey} to restore UI."
                : "Focus view disabled.");
        }
    }

    private void EnterFocusView()
    {
        if (hideAllCanvases)
        {
            canvasStates.Clear();
            Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < canvases.Length; i++)
            {
                Canvas canvas = canvases[i];
                // Excluded canvases are never recorded, so exit also leaves them untouched.
                if (canvas == null || IsExcluded(canvas))
                    continue;

                canvasStates[canvas] = canvas.enabled;
                canvas.enabled = false;
            }
        }

        if (hideLabels && labelManager != null)
        {
            cachedLabelsVisible = labelManager.labelsVisible;
            labelManager.ToggleLabels(false);
        }

        if (hideOverlays && overlayManager != null)
        {
            cachedOverlaysActive = overlayManager.IsOverlayActive();
            overlayManager.SetOverlayActive(false);
        }
    }

    private void ExitFocusView()
    {
        if (hideAllCanvases)
        {
            foreach (var entry in canvasStates)
            {
                // A canvas destroyed while hidden compares equal to null under Unity's equality
                // and is skipped.
                if (entry.Key != null)
                    entry.Key.enabled = entry.Value;
            }
            canvasStates.Clear();
        }

        if (hideLabels && labelManager != null)
        {
            labelManager.ToggleLabels(cachedLabelsVisible);
        }

        if (hideOverlays && overlayManager != null)
        {
            overlayManager.SetOverlayActive(cachedOverlaysActive);
        }
    }

    private bool IsExcluded(Canvas canvas)
    {
        if (canvas == null)
            return false;

        for (int i = 0; i < excludedCanvases.Count; i++)
        {
            if (excludedCanvases[i] == canvas)
                return true;
        }

        return false;
    }

    private void SyncToggle(bool value)
    {
        if (focusToggle == null)
            return;

        // Sets the toggle's value without invoking its onValueChanged listeners.
        focusToggle.SetIsOnWithoutNotify(value);
    }
}
