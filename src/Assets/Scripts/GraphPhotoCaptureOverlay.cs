/*
 * Draws a centered capture frame over the screen. On a key press or a right-hand XR trigger press,
 * it saves the pixels inside the frame as a PNG in the scanner's folder and hands that file to the
 * equation scanner. Keys toggle the frame and capture, while the right thumbstick resizes the
 * frame and the trigger captures while it is shown. A capturing flag keeps one capture running at
 * a time and hides the border so it does not appear in the photo.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.XR;

public class GraphPhotoCaptureOverlay : MonoBehaviour
{
    [Header("References")]
    public GraphEquationScanner equationScanner;

    [Header("Hotkeys")]
    public bool keyboardShortcutsEnabled = true;
    public KeyCode toggleKey = KeyCode.F9;
    public KeyCode captureKey = KeyCode.F10;

    [Header("Frame")]
    [Range(0.1f, 1f)]
    public float frameSize = 0.5f;
    public float frameSizeStep = 0.1f;
    public float frameAspect = 2.2f;
    public float frameBorderPixels = 4f;
    public Color frameColor = new Color(1f, 0.86f, 0.3f, 0.95f);

    [Header("VR")]
    public float vrAxisDeadZone = 0.2f;
    public float vrResizeSpeed = 0.6f;

    public bool IsOverlayActive { get; private set; }

    private bool capturing;
    /// <summary>
    /// Holds the trigger state from the last frame, so a capture fires once per press rather than
    /// on every frame the trigger is held.
    /// </summary>
    private bool prevTrigger;

    private void Update()
    {
        // Skipped while a text field has focus, so typing does not toggle the frame or capture.
        if (keyboardShortcutsEnabled && !UiPointerGuard.IsTextInputFocused())
        {
            if (Input.GetKeyDown(toggleKey))
            {
                ToggleOverlay();
            }
            else if (IsOverlayActive && Input.GetKeyDown(captureKey))
            {
                TakePhotoAndScan();
            }
        }

        InputDevice right = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
        if (!IsOverlayActive || !right.isValid)
        {
            // Cleared while the frame is hidden or no controller is present, so the press is
            // tracked afresh when the frame returns.
            prevTrigger = false;
            return;
        }

        if (right.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 axis) && Mathf.Abs(axis.y) > vrAxisDeadZone)
        {
            // Resizing is time-based: a full stick push of 1 with speed 0.6 grows frameSize by 0.6
            // per second, clamped to 0.1..1.
            frameSize = Mathf.Clamp(frameSize + axis.y * vrResizeSpeed * Time.unscaledDeltaTime, 0.1f, 1f);
        }

        bool trigger = right.TryGetFeatureValue(CommonUsages.triggerButton, out bool pressed) && pressed;
        if (trigger && !prevTrigger)
        {
            TakePhotoAndScan();
        }

        prevTrigger = trigger;
    }

    public void ToggleOverlay()
    {
        IsOverlayActive = !IsOverlayActive;
        GameEventBus.PublishMessage(IsOverlayActive
            ? $"Photo frame on: fit the equation inside, {captureKey} or trigger captures and scans."
            : "Photo frame off.");
    }

    public void IncreaseFrameSize()
    {
        ResizeFrame(frameSizeStep);
    }

    public void DecreaseFrameSize()
    {
        ResizeFrame(-frameSizeStep);
    }

    public void TakePhotoAndScan()
    {
        if (equationScanner == null)
        {
            equationScanner = GetComponent<GraphEquationScanner>();
        }

        if (equationScanner == null)
        {
            GameEventBus.PublishMessage("Equation scanner is not configured.");
            return;
        }

        if (!capturing)
        {
            StartCoroutine(CaptureRoutine());
        }
    }

    private void ResizeFrame(float delta)
    {
        frameSize = Mathf.Clamp(frameSize + delta, 0.1f, 1f);
        GameEventBus.PublishMessage($"Photo frame size {Mathf.RoundToInt(frameSize * 100f)}%");
    }

    private Rect GetFrameRect()
    {
        // The height is a fraction of the smaller screen side, and the width follows the aspect:
        // on 1920x1080 with size 0.5 and aspect 2.2, the height is 540, the width 1188 and the
        // origin (366, 270).
        float height = Mathf.Min(Screen.height, frameSize * Mathf.Min(Screen.width, Screen.height));
        float width = Mathf.Min(Screen.width, height * Mathf.Max(0.1f, frameAspect));
        return new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, Mathf.Floor(width), Mathf.Floor(height));
    }

    private IEnumerator CaptureRoutine()
    {
        capturing = true;
        // Waits for the frame to finish rendering so ReadPixels copies the finished screen; OnGUI
        // already skips the border because capturing is set.
        yield return new WaitForEndOfFrame();

        Rect frame = GetFrameRect();
        Texture2D photo = new Texture2D((int)frame.width, (int)frame.height, TextureFormat.RGB24, false);
        photo.ReadPixels(frame, 0, 0);
        photo.Apply();
        string path = Path.Combine(equationScanner.EnsureAndGetScanFolderPath(), $"photo_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
        File.WriteAllBytes(path, photo.EncodeToPNG());
        // The temporary texture is destroyed once encoded, since Unity textures are not freed by
        // garbage collection.
        Destroy(photo);

        capturing = false;
        IsOverlayActive = false;
        GameEventBus.PublishMessage("Photo saved: " + path);
        equationScanner.ScanImageFile(path);
    }

    private void OnGUI()
    {
        if (!IsOverlayActive || capturing)
        {
            return;
        }

        Rect frame = GetFrameRect();
        float b = frameBorderPixels;
        GUI.color = frameColor;
        GUI.Box(new Rect(frame.x - b, frame.y - b, frame.width + 2f * b, b), string.Empty);
        GUI.Box(new Rect(frame.x - b, frame.yMax, frame.width + 2f * b, b), string.Empty);
        GUI.Box(new Rect(frame.x - b, frame.y, b, frame.height), string.Empty);
        GUI.Box(new Rect(frame.xMax, frame.y, b, frame.height), string.Empty);
        GUI.color = Color.white;
    }
}
