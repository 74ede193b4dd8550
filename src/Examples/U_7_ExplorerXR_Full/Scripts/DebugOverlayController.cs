/*
 * Draws a small immediate-mode diagnostics box showing frame rate, current interaction mode,
 * current shape and registered object count, and toggles it with a key unless a text field has
 * focus. Update keeps a smoothed frame time that OnGUI turns into the FPS figure, and any missing
 * manager shows as "n/a" or 0.
 */
using UnityEngine;

public class DebugOverlayController : MonoBehaviour {
    public ModeManager modeManager;
    public GeometryManager geometryManager;
    public ObjectRegistry objectRegistry;

    public bool visible = true;
    public KeyCode toggleKey = KeyCode.F3;

    private float smoothedDeltaTime;

    private void Update() {
        if (!UiPointerGuard.IsTextInputFocused() && Input.GetKeyDown(toggleKey)) {
            visible = !visible;
        }
        // Exponential moving average with weight 0.1 on unscaled time, so a zero time scale does
        // not freeze it; e.g. smoothed 0.020 and a 0.030 frame give 0.021.
        smoothedDeltaTime += (Time.unscaledDeltaTime - smoothedDeltaTime) * 0.1f;
    }

    private void OnGUI() {
        if (!visible) {
            return;
        }

        // The field starts at 0, so the first frames would divide by near zero; those show 0 FPS
        // instead.
        var fps = smoothedDeltaTime > 1e-06f ? 1f / smoothedDeltaTime : 0f;
        var mode = modeManager != null ? modeManager.currentMode.ToString() : "n/a";
        var shape = geometryManager != null ? geometryManager.currentShape.ToString() : "n/a";
        var objectCount = objectRegistry != null ? objectRegistry.GetAllObjects().Count : 0;

        GUI.Box(new Rect(12f, 12f, 320f, 120f), "Diagnostics");
        GUILayout.BeginArea(new Rect(22f, 38f, 300f, 90f));
        GUILayout.Label($"FPS: {fps:0.0}");
        GUILayout.Label($"Mode: {mode}");
        GUILayout.Label($"Shape: {shape}");
        GUILayout.Label($"Registered: {objectCount}");
        GUILayout.EndArea();
    }
}
