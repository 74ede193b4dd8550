/*
 * Turns a 3D function-graph workspace on and off and routes hotkeys, mouse input and UI calls to
 * the grapher, equation scanner, function upload lab and photo overlay. Start fills in unset
 * references from the main camera, the scene and this object, then applies startActive without
 * posting a message. Turning the workspace on saves and hides geometry visibility, pauses a
 * running challenge and points the orbit camera at the workspace root. Turning it off restores
 * each of these. While it is on, Update handles the function hotkeys and lets the mouse scale,
 * rotate or drag the workspace root. Most public methods check that their helper is set, post a
 * bus message if it is not, and otherwise pass the call on.
 */
using UnityEngine;

public class GraphWorkspaceController : MonoBehaviour
{
    [Header("References")]
    public GameObject workspaceRoot;
    public FunctionSurfaceGrapher grapher;
    public GraphEquationScanner equationScanner;
    public GraphFunctionUploadLab functionUploadLab;
    public GraphPhotoCaptureOverlay photoCaptureOverlay;
    public GeometryManager geometryManager;
    public OrbitCameraController orbitCamera;
    public Camera referenceCamera;
    public bool hideGeometryWhileActive = true;
    public bool pauseChallengeWhileActive = true;

    [Header("Hotkeys")]
    public bool keyboardShortcutsEnabled = true;
    public KeyCode toggleKey = KeyCode.None;
    public KeyCode nextFunctionKey = KeyCode.RightBracket;
    public KeyCode previousFunctionKey = KeyCode.LeftBracket;
    public KeyCode regenerateKey = KeyCode.Backslash;
    public KeyCode flowToggleKey = KeyCode.F7;
    public KeyCode scanEquationKey = KeyCode.F8;
    public KeyCode importFunctionFileKey = KeyCode.F11;

    [Header("Behavior")]
    public bool startActive;
    public float rotateDegreesPerSecond = 220f;
    /// <summary>
    /// Drag distance per unit of mouse axis input, multiplied by the camera's distance to the
    /// workspace so dragging moves at a similar on-screen speed when near or far.
    /// </summary>
    public float dragMoveUnitsPerPixel = 0.009f;
    public float scrollScaleSpeed = 0.9f;
    public KeyCode dragMoveModifier = KeyCode.LeftShift;
    public KeyCode dragMoveModifierSecondary = KeyCode.RightShift;
    /// <summary>
    /// Scroll scaling is clamped to [minScale, maxScale]; OnValidate keeps minScale at least 0.05
    /// and maxScale no smaller than minScale.
    /// </summary>
    public float minScale = 0.2f;
    public float maxScale = 5f;
    public TesseractChallengeManager challengeManager;

    [Header("Mouse Interaction")]
    public int rotateMouseButton = 0;

    public bool IsActive { get; private set; }

    /// <summary>
    /// Visibility saved by SaveAndHideGeometry on activation and read back by
    /// RestoreGeometryVisibility; the values only mean something between those two calls.
    /// </summary>
    private bool savedVerticesVisible;
    private bool savedEdgesVisible;
    private bool savedFacesVisible;
    /// <summary>
    /// Set on the first activation that finds an orbit camera and never cleared, so every later
    /// deactivation returns the camera to that first target.
    /// </summary>
    private Transform savedCameraTarget;
    /// <summary>
    /// True only while this controller is the one that paused a playing challenge, so deactivation
    /// resumes just what it paused.
    /// </summary>
    private bool resumeChallengeOnDeactivate;

    void Start()
    {
        if (referenceCamera == null)
        {
            referenceCamera = Camera.main;
        }

        if (orbitCamera == null && referenceCamera != null)
        {
            orbitCamera = referenceCamera.GetComponent<OrbitCameraController>();
        }

        if (geometryManager == null)
        {
            geometryManager = FindObjectOfType<GeometryManager>();
        }

        if (grapher == null && workspaceRoot != null)
        {
            grapher = workspaceRoot.GetComponentInChildren<FunctionSurfaceGrapher>(true);
        }

        if (equationScanner == null)
        {
            equationScanner = GetComponent<GraphEquationScanner>();
        }

        if (functionUploadLab == null)
        {
            functionUploadLab = GetComponent<GraphFunctionUploadLab>();
        }

        if (photoCaptureOverlay == null)
        {
            photoCaptureOverlay = GetComponent<GraphPhotoCaptureOverlay>();
        }

        if (challengeManager == null)
        {
            challengeManager = FindObjectOfType<TesseractChallengeManager>();
        }

        // IsActive is still false here, so startActive = true runs the full save, hide and pause
        // path, while notify = false keeps startup from posting a message.
        SetWorkspaceActive(startActive, false);
    }

    void Update()
    {
        // Read once per frame so the toggle check and the shortcut checks agree on focus.
        bool textInputFocused = UiPointerGuard.IsTextInputFocused();

        if (keyboardShortcutsEnabled && Input.GetKeyDown(toggleKey))
        {
            if (textInputFocused)
            {
                // Leaves Update entirely, so mouse manipulation is also skipped on the frame the
                // toggle key is typed into a text field.
                return;
            }

            ToggleWorkspace();
        }

        // Runs after any toggle, so a toggle that just closed the workspace stops here on the same
        // frame.
        if (!IsActive || workspaceRoot == null)
        {
            return;
        }

        if (keyboardShortcutsEnabled && !textInputFocused)
        {
            if (Input.GetKeyDown(nextFunctionKey))
            {
                NextFunction();
            }

            if (Input.GetKeyDown(previousFunctionKey))
            {
                PreviousFunction();
            }

            if (Input.GetKeyDown(regenerateKey) && grapher != null)
            {
                grapher.GenerateMesh();
            }

            if (Input.GetKeyDown(flowToggleKey))
            {
                ToggleFlow();
            }

            if (Input.GetKeyDown(scanEquationKey))
            {
                ScanLatestEquationImage();
            }

            if (Input.GetKeyDown(importFunctionFileKey))
            {
                ImportLatestFunctionUpload();
            }
        }

        // Mouse handling still runs while a text field has focus or shortcuts are off; only the
        // keyboard checks are gated.
        HandleMouseManipulation();
    }

    public void ToggleWorkspace()
    {
        SetWorkspaceActive(!IsActive);
    }

    public void SetWorkspaceActive(bool active)
    {
        SetWorkspaceActive(active, true);
    }

    private void SetWorkspaceActive(bool active, bool notify)
    {
        // wasActive stops a repeated SetWorkspaceActive(true) from saving again: a second save
        // would record the already-hidden state (all false) and closing would then leave geometry
        // hidden.
        bool wasActive = IsActive;
        IsActive = active;

        if (workspaceRoot != null)
        {
            workspaceRoot.SetActive(active);
        }

        if (!active)
        {
            if (wasActive)
            {
                // Restoring only when it was active keeps the defaults in the saved fields from
                // being applied when closing an already-closed workspace.
                RestoreGeometryVisibility();
            }
            // These two calls need no wasActive check: the camera restore needs a saved target and
            // the resume needs its flag set.
            RestoreCameraTarget();
            ResumeChallengeIfNeeded();

            if (notify)
            {
                GameEventBus.PublishMessage("3D Function Lab closed.");
            }

            return;
        }

        if (!wasActive)
        {
            SaveAndHideGeometry();
            PauseChallengeIfNeeded();
        }
        // Runs on every activation; the camera target is captured once, so repeated calls only
        // point the camera at the root again.
        FocusCameraOnWorkspace();

        if (notify)
        {
            // The hint is fixed text and does not read the KeyCode fields, so it stays the same
            // when the keys are reassigned in the Inspector.
            string shortcutHint = keyboardShortcutsEnabled
                ? " [/] switch functions, F7 flow, F8 scan snapshot, F9 photo frame, F10 capture OCR, F11 import function file,"
                : string.Empty;
            GameEventBus.PublishMessage("3D Function Lab active." + shortcutHint + " drag rotate, Shift+drag move, scroll scale.");
        }
    }

    public void SetFunction(GraphFunctionType type)
    {
        if (grapher == null)
        {
            return;
        }

        grapher.SetFunction(type);

        // Function changes are always applied but only announced while the workspace is visible.
        if (IsActive)
        {
            GameEventBus.PublishMessage($"Function set: {type}");
        }
    }

    public void SetFunctionSineCosine()
    {
        SetFunction(GraphFunctionType.SineCosine);
    }

    public void SetFunctionGaussian()
    {
        SetFunction(GraphFunctionType.Gaussian);
    }

    public void SetFunctionSaddle()
    {
        SetFunction(GraphFunctionType.Saddle);
    }

    public void SetFunctionRipple()
    {
        SetFunction(GraphFunctionType.Ripple);
    }

    public void SetFunctionMexicanHat()
    {
        SetFunction(GraphFunctionType.MexicanHat);
    }

    public void SetFlowEnabled(bool enabled)
    {
        if (grapher != null)
        {
            // The grapher's animate field drives the flow animation; ToggleFlow flips the same
            // field.
            grapher.animate = enabled;
        }
    }

    public void ScanLatestEquationImage()
    {
        if (equationScanner == null)
        {
            GameEventBus.PublishMessage("Equation scanner is not configured.");
            return;
        }

        equationScanner.ScanLatestImage();
    }

    public void ReapplyLastScannedEquation()
    {
        if (equationScanner == null)
        {
            GameEventBus.PublishMessage("Equation scanner is not configured.");
            return;
        }

        equationScanner.ReapplyLastEquation();
    }

    public void SetLlmVisionApiKey(string apiKey)
    {
        if (equationScanner == null)
        {
            GameEventBus.PublishMessage("Equation scanner is not configured.");
            return;
        }

        equationScanner.SetLlmVisionApiKey(apiKey, true);
    }

    public void ClearLlmVisionApiKey()
    {
        if (equationScanner == null)
        {
            GameEventBus.PublishMessage("Equation scanner is not configured.");
            return;
        }

        equationScanner.ClearLlmVisionApiKey();
    }

    public void ApplyLlmVisionConfig(string endpoint, string model)
    {
        if (equationScanner == null)
        {
            GameEventBus.PublishMessage("Equation scanner is not configured.");
            return;
        }

        equationScanner.ConfigureLlmVision(endpoint, model, true);
    }

    public void CycleEquationScanProvider()
    {
        if (equationScanner == null)
        {
            GameEventBus.PublishMessage("Equation scanner is not configured.");
            return;
        }

        equationScanner.CycleProviderMode(true);
    }

    public void RetryQueuedEquationScans()
    {
        if (equationScanner == null)
        {
            GameEventBus.PublishMessage("Equation scanner is not configured.");
            return;
        }

        equationScanner.RetryQueuedScansNow(true);
    }

    public void ClearQueuedEquationScans()
    {
        if (equationScanner == null)
        {
            GameEventBus.PublishMessage("Equation scanner is not configured.");
            return;
        }

        equationScanner.ClearRetryQueue(true);
    }

    public void ApplyCustomFunctionExpression(string rawExpression)
    {
        // The upload lab takes precedence; the grapher compiles the expression directly only when
        // no lab is assigned.
        if (functionUploadLab != null)
        {
            functionUploadLab.ApplyManualFunction(rawExpression, true);
            return;
        }

        if (grapher == null)
        {
            GameEventBus.PublishMessage("Function graph workspace is not configured.");
            return;
        }

        // On success apiExpression holds the form reported back as z=...; on failure compileError
        // holds the message shown.
        if (grapher.TrySetCustomExpression(rawExpression, out string apiExpression, out string compileError))
        {
            GameEventBus.PublishMessage($"Custom function applied: z={apiExpression}");
        }
        else
        {
            GameEventBus.PublishMessage($"Function compile failed: {compileError}");
        }
    }

    public void ImportLatestFunctionUpload()
    {
        if (functionUploadLab == null)
        {
            GameEventBus.PublishMessage("Function upload lab is not configured.");
            return;
        }

        functionUploadLab.ImportLatestFunctionFile(false, true);
    }

    public void ReapplyLastUploadedFunction()
    {
        if (functionUploadLab == null)
        {
            GameEventBus.PublishMessage("Function upload lab is not configured.");
            return;
        }

        functionUploadLab.ReapplyLastImportedFunction();
    }

    public void OpenFunctionUploadFolder()
    {
        if (functionUploadLab == null)
        {
            GameEventBus.PublishMessage("Function upload lab is not configured.");
            return;
        }

        functionUploadLab.OpenUploadFolderInFileBrowser(true);
    }

    public void CreateFunctionUploadTemplate()
    {
        if (functionUploadLab == null)
        {
            GameEventBus.PublishMessage("Function upload lab is not configured.");
            return;
        }

        // Uses a fixed file name.
        functionUploadLab.WriteFunctionTemplateFile("function_template.json", false, true);
    }

    public string EnsureAndGetFunctionUploadFolderPath()
    {
        if (functionUploadLab == null)
        {
            // Returns an empty string, not null, when no upload lab is assigned, so callers must
            // check for empty before using the path.
            return string.Empty;
        }

        return functionUploadLab.EnsureAndGetUploadFolderPath();
    }

    public void TogglePhotoCaptureOverlay()
    {
        if (photoCaptureOverlay == null)
        {
            GameEventBus.PublishMessage("Photo capture overlay is not configured.");
            return;
        }

        photoCaptureOverlay.ToggleOverlay();
    }

    public void CapturePhotoAndScanEquation()
    {
        if (photoCaptureOverlay == null)
        {
            GameEventBus.PublishMessage("Photo capture overlay is not configured.");
            return;
        }

        photoCaptureOverlay.TakePhotoAndScan();
    }

    public void IncreasePhotoFrameSize()
    {
        if (photoCaptureOverlay == null)
        {
            GameEventBus.PublishMessage("Photo capture overlay is not configured.");
            return;
        }

        photoCaptureOverlay.IncreaseFrameSize();
    }

    public void DecreasePhotoFrameSize()
    {
        if (photoCaptureOverlay == null)
        {
            GameEventBus.PublishMessage("Photo capture overlay is not configured.");
            return;
        }

        photoCaptureOverlay.DecreaseFrameSize();
    }

    public void ToggleFlow()
    {
        if (grapher == null)
        {
            return;
        }

        grapher.animate = !grapher.animate;
    }

    public void NextFunction()
    {
        StepFunction(1);
    }

    public void PreviousFunction()
    {
        StepFunction(-1);
    }

    private void StepFunction(int delta)
    {
        if (grapher == null)
        {
            return;
        }

        // The cast back assumes the enum values run from 0 to count-1 with no gaps. C#'s % keeps
        // the sign, so with count 5, index 0 and delta -1 gives -1 and the correction makes it 4;
        // index 4 with delta +1 gives 5 % 5 = 0.
        int count = System.Enum.GetValues(typeof(GraphFunctionType)).Length;
        int nextIndex = ((int)grapher.functionType + delta) % count;
        if (nextIndex < 0)
        {
            nextIndex += count;
        }

        SetFunction((GraphFunctionType)nextIndex);
    }

    private void HandleMouseManipulation()
    {
        // Clicks and scrolls over UI are left to the UI.
        if (UiPointerGuard.IsPointerOverUi())
        {
            return;
        }

        // Update has already returned if workspaceRoot is null, so this cannot be null here.
        Transform target = workspaceRoot.transform;

        float scroll = Input.GetAxis("Mouse ScrollWheel");
        if (!Mathf.Approximately(scroll, 0f))
        {
            // Only the x scale is read and all three axes are written with it, so the root is kept
            // uniformly scaled. Example: scale 1, scroll 0.1, speed 0.9 gives 1 × 1.09 = 1.09,
            // then it is clamped.
            float currentScale = target.localScale.x;
            float newScale = Mathf.Clamp(currentScale * (1f + (scroll * scrollScaleSpeed)), minScale, maxScale);
            target.localScale = Vector3.one * newScale;
        }

        if (!Input.GetMouseButton(rotateMouseButton))
        {
            return;
        }

        float mouseX = Input.GetAxis("Mouse X");
        float mouseY = Input.GetAxis("Mouse Y");
        // A held button with no mouse movement changes nothing.
        if (Mathf.Approximately(mouseX, 0f) && Mathf.Approximately(mouseY, 0f))
        {
            return;
        }

        bool dragMoveRequested = Input.GetKey(dragMoveModifier) || Input.GetKey(dragMoveModifierSecondary);
        if (dragMoveRequested)
        {
            Vector3 movementRight = referenceCamera != null ? referenceCamera.transform.right : Vector3.right;
            Vector3 movementUp = referenceCamera != null ? referenceCamera.transform.up : Vector3.up;
            // Distance is floored at 0.1 so dragging still moves the root when the camera sits on
            // top of it, and falls back to 5 with no camera. Example: mouseX 10, distance 5, 0.009
            // per unit moves the root 0.45 along the camera's right axis.
            float cameraDistance = referenceCamera != null
                ? Mathf.Max(0.1f, Vector3.Distance(referenceCamera.transform.position, target.position))
                : 5f;

            target.position += ((movementRight * mouseX) + (movementUp * mouseY))
                * cameraDistance
                * dragMoveUnitsPerPixel;
            // Drag-move and rotation are exclusive in a frame; holding Shift turns off rotation.
            return;
        }

        // Unscaled time keeps rotation working when Time.timeScale is 0, for example while a
        // challenge is paused.
        float rotationStep = rotateDegreesPerSecond * Time.unscaledDeltaTime;
        Vector3 axisRight = referenceCamera != null ? referenceCamera.transform.right : Vector3.right;

        // Both turns use world space: yaw about world up, pitch about the camera's right axis, so
        // controls do not follow the root's own rotation.
        target.Rotate(Vector3.up, mouseX * rotationStep, Space.World);
        target.Rotate(axisRight, -mouseY * rotationStep, Space.World);
    }

    private void SaveAndHideGeometry()
    {
        // Restore checks the same flag, so changing hideGeometryWhileActive while the workspace is
        // open changes whether closing restores visibility.
        if (!hideGeometryWhileActive || geometryManager == null)
        {
            return;
        }

        // The current flags are saved before hiding; saving after would record false for all
        // three.
        savedVerticesVisible = geometryManager.verticesVisible;
        savedEdgesVisible = geometryManager.edgesVisible;
        savedFacesVisible = geometryManager.facesVisible;

        geometryManager.SetVerticesVisible(false);
        geometryManager.SetEdgesVisible(false);
        geometryManager.SetFacesVisible(false);
    }

    private void RestoreGeometryVisibility()
    {
        if (!hideGeometryWhileActive || geometryManager == null)
        {
            return;
        }

        geometryManager.SetVerticesVisible(savedVerticesVisible);
        geometryManager.SetEdgesVisible(savedEdgesVisible);
        geometryManager.SetFacesVisible(savedFacesVisible);
    }

    private void FocusCameraOnWorkspace()
    {
        if (orbitCamera == null || workspaceRoot == null)
        {
            return;
        }

        // Captured only once, so reactivating never saves the workspace root itself as the target
        // to return to.
        if (savedCameraTarget == null)
        {
            savedCameraTarget = orbitCamera.target;
        }

        orbitCamera.target = workspaceRoot.transform;
    }

    private void RestoreCameraTarget()
    {
        if (orbitCamera == null)
        {
            return;
        }

        if (savedCameraTarget != null)
        {
            orbitCamera.target = savedCameraTarget;
        }
    }

    private void PauseChallengeIfNeeded()
    {
        if (!pauseChallengeWhileActive || challengeManager == null)
        {
            return;
        }

        // Only a Playing challenge is paused; otherwise the flag is cleared so closing will not
        // resume a challenge that was already paused or stopped.
        if (challengeManager.State == ChallengeState.Playing)
        {
            challengeManager.PauseChallenge();
            resumeChallengeOnDeactivate = true;
        }
        else
        {
            resumeChallengeOnDeactivate = false;
        }
    }

    private void ResumeChallengeIfNeeded()
    {
        if (!pauseChallengeWhileActive || challengeManager == null || !resumeChallengeOnDeactivate)
        {
            return;
        }

        // Resumes only if the challenge is still Paused, and clears the flag either way so one
        // activation leads to at most one resume.
        if (challengeManager.State == ChallengeState.Paused)
        {
            challengeManager.ResumeChallenge();
        }

        resumeChallengeOnDeactivate = false;
    }

    void OnValidate()
    {
        // Editor-only clamps run when Inspector values change: negative speeds become 0, drag
        // scale stays at least 0.0001, and the scale range stays non-empty.
        if (rotateDegreesPerSecond < 0f)
        {
            rotateDegreesPerSecond = 0f;
        }

        if (dragMoveUnitsPerPixel < 0.0001f)
        {
            dragMoveUnitsPerPixel = 0.0001f;
        }

        if (scrollScaleSpeed < 0f)
        {
            scrollScaleSpeed = 0f;
        }

        if (minScale < 0.05f)
        {
            minScale = 0.05f;
        }

        if (maxScale < minScale)
        {
            maxScale = minScale;
        }
    }
}
