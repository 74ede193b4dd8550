/*
 * Handles the panel's button actions: custom-shape template files, import-mesh options, the graph
 * workspace's LLM vision settings, license activation and status, update checks, bug reports, and
 * the visual toggles. Most handlers null-check a reference, forward to a manager or static
 * service, and report through ShowMessage or a status text. License failure paths call
 * RefreshDevLicenseStatus(false, false) to redisplay the cached result. Success paths call it with
 * verifyNow true. BindUpdateControls only wires buttons that exist, so EnsureRuntimeUpdateControls
 * has to run first for any controls it generates. Update checks and bug reports finish through
 * callbacks that rewrite status text and button interactability.
 */
using UnityEngine;
using MineMex;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using Shape4D;

public partial class UIManager : MonoBehaviour
{
    /// <summary>
    /// Asks customShapeUploadLab to write a JSON template named custom_shape_template.json, passing
    /// the two flags unchanged. Without a lab it shows a message and writes nothing.
    /// </summary>
    private void WriteCustomShapeJsonTemplate()
    {
        if (customShapeUploadLab == null)
        {
            ShowMessage("Custom shape upload lab is not configured.");
            return;
        }

        customShapeUploadLab.WriteJsonTemplateFile("custom_shape_template.json", false, true);
    }

    /// <summary>
    /// Same pattern as the JSON writer, but produces custom_shape_template.csv through the lab's
    /// CSV writer.
    /// </summary>
    private void WriteCustomShapeCsvTemplate()
    {
        if (customShapeUploadLab == null)
        {
            ShowMessage("Custom shape upload lab is not configured.");
            return;
        }

        customShapeUploadLab.WriteCsvTemplateFile("custom_shape_template.csv", false, true);
    }

    /// <summary>
    /// Same pattern again for an OBJ prism template file. A missing lab only produces the message.
    /// </summary>
    private void WriteCustomShapeObjTemplate()
    {
        if (customShapeUploadLab == null)
        {
            ShowMessage("Custom shape upload lab is not configured.");
            return;
        }

        customShapeUploadLab.WriteObjTemplateFile("custom_shape_prism_template.obj", false, true);
    }

    /// <summary>
    /// Advances the geometry manager's prism scale option, then re-reads the dial values so the UI
    /// shows the new setting. The sync still runs when geometryManager is null.
    /// </summary>
    private void CycleCustomImportMeshPrismScale()
    {
        geometryManager?.CycleCustomImportMeshPrismScale();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// Cycles the import mesh mode and re-syncs the shape dials, like the other cycle handlers.
    /// </summary>
    private void CycleCustomImportMeshMode()
    {
        geometryManager?.CycleCustomImportMeshMode();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// Cycles the prism half-length along W, then re-syncs the dials from geometry.
    /// </summary>
    private void CycleCustomImportMeshPrismHalfLengthW()
    {
        geometryManager?.CycleCustomImportMeshPrismHalfLengthW();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// Passes a non-blank key from the input to the graph workspace controller. The field is then
    /// emptied whether or not a controller exists. Blank or whitespace input only shows a prompt,
    /// and any stored key stays as it was.
    /// </summary>
    private void SaveGraphLlmApiKey()
    {
        if (graphLlmApiKeyInput == null)
        {
            Debug.LogWarning("UIManager: graphLlmApiKeyInput is not assigned.");
            return;
        }

        string apiKey = graphLlmApiKeyInput.text;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            ShowMessage("Enter an LLM API key before saving.");
            return;
        }

        graphWorkspaceController?.SetLlmVisionApiKey(apiKey);

        // SetTextWithoutNotify empties the field without invoking the input's change listeners.
        graphLlmApiKeyInput.SetTextWithoutNotify(string.Empty);
    }

    /// <summary>
    /// Clears the stored key through the controller, then empties the input field if one is
    /// assigned.
    /// </summary>
    private void ClearGraphLlmApiKey()
    {
        graphWorkspaceController?.ClearLlmVisionApiKey();

        if (graphLlmApiKeyInput != null)
        {
            graphLlmApiKeyInput.SetTextWithoutNotify(string.Empty);
        }
    }

    /// <summary>
    /// A missing endpoint or model input is sent as an empty string. How the controller treats
    /// empty values is decided there.
    /// </summary>
    private void ApplyGraphLlmConfig()
    {
        string endpoint = graphLlmEndpointInput != null ? graphLlmEndpointInput.text : string.Empty;
        string model = graphLlmModelInput != null ? graphLlmModelInput.text : string.Empty;

        graphWorkspaceController?.ApplyLlmVisionConfig(endpoint, model);
    }

    /// <summary>
    /// Binds only the license buttons that are assigned. The string argument gives BindButton the
    /// field name for each button.
    /// </summary>
    private void BindDevLicenseControls()
    {
        if (devLicenseActivateDeviceButton != null)
        {
            BindButton(devLicenseActivateDeviceButton, ActivateDirectLicense, "devLicenseActivateDeviceButton");
        }

        if (devLicenseCopyDeviceIdButton != null)
        {
            BindButton(devLicenseCopyDeviceIdButton, CopyLicenseDeviceId, "devLicenseCopyDeviceIdButton");
        }

        if (devLicenseRefreshButton != null)
        {
            BindButton(devLicenseRefreshButton, RefreshDevLicenseStatus, "devLicenseRefreshButton");
        }

        if (devLicenseShowTokenPathButton != null)
        {
            BindButton(devLicenseShowTokenPathButton, ShowLicenseTokenPath, "devLicenseShowTokenPathButton");
        }

        if (devLicenseInstallEmbeddedTokenButton != null)
        {
            BindButton(devLicenseInstallEmbeddedTokenButton, InstallEmbeddedDebugLicenseToken, "devLicenseInstallEmbeddedTokenButton");
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this returns when a root already exists, or when the
    /// status text and both buttons are all assigned. For example, if only updateCheckButton is
    /// assigned, the panel is built: that button is kept and a Download button is created.
    /// </summary>
    private void EnsureRuntimeUpdateControls()
    {
        if (runtimeUpdateControlsRoot != null || updateStatusText != null && updateCheckButton != null && updateDownloadButton != null)
        {
            return;
        }

        // The panel is placed beside the license status text, or failing that beside the bug
        // report status text. If neither exists, nothing is built and runtimeUpdateControlsRoot
        // stays null, so a later call can try again.
        Transform parent = devLicenseStatusText != null
            ? devLicenseStatusText.transform.parent
            : bugReportStatusText != null ? bugReportStatusText.transform.parent : null;
        if (parent == null)
        {
            return;
        }

        // The root is created with its components already attached, so the GetComponent calls
        // below always find them.
        GameObject rootObject = new GameObject(
            "RuntimeUpdateControls",
            typeof(RectTransform),
            typeof(Image),
            typeof(VerticalLayoutGroup),
            typeof(LayoutElement));
        rootObject.transform.SetParent(parent, false);
        runtimeUpdateControlsRoot = rootObject.GetComponent<RectTransform>();

        LayoutElement rootLayout = rootObject.GetComponent<LayoutElement>();
        // The children request 18 + 34 + 62 = 114 units of height. Two 5-unit gaps and 7 + 8 of
        // vertical padding bring the total to 139, against a preferred 138.
        rootLayout.preferredHeight = 138f;
        rootLayout.flexibleWidth = 1f;

        Image rootImage = rootObject.GetComponent<Image>();
        rootImage.color = new Color(0.035f, 0.045f, 0.065f, 0.88f);
        // Because the background image is a raycast target, pointer clicks on the panel hit it
        // instead of passing to UI behind it.
        rootImage.raycastTarget = true;

        VerticalLayoutGroup rootLayoutGroup = rootObject.GetComponent<VerticalLayoutGroup>();
        rootLayoutGroup.padding = new RectOffset(8, 8, 7, 8);
        rootLayoutGroup.spacing = 5f;
        rootLayoutGroup.childAlignment = TextAnchor.UpperCenter;
        // Children are stretched to the full width. Their heights come from their LayoutElement
        // preferred heights rather than filling the panel.
        rootLayoutGroup.childControlWidth = true;
        rootLayoutGroup.childControlHeight = true;
        rootLayoutGroup.childForceExpandWidth = true;
        rootLayoutGroup.childForceExpandHeight = false;

        GameObject titleObject = new GameObject("UpdateControlsTitle", typeof(RectTransform), typeof(LayoutElement));
        titleObject.transform.SetParent(rootObject.transform, false);
        titleObject.GetComponent<LayoutElement>().preferredHeight = 18f;

        // The text component is added after the object exists and is not part of the constructor's
        // component list.
        TextMeshProUGUI title = titleObject.AddComponent<TextMeshProUGUI>();
        title.text = "Updates";
        title.fontSize = 13.5f;
        title.fontStyle = FontStyles.Bold;
        title.alignment = TextAlignmentOptions.Left;
        title.color = new Color(0.88f, 0.93f, 1f, 0.98f);

        GameObject rowObject = new GameObject(
            "UpdateControlsButtonRow",
            typeof(RectTransform),
            typeof(HorizontalLayoutGroup),
            typeof(LayoutElement));
        rowObject.transform.SetParent(rootObject.transform, false);
        rowObject.GetComponent<LayoutElement>().preferredHeight = 34f;

        // Both buttons share the 34-unit row height and expand to split its width.
        HorizontalLayoutGroup rowLayout = rowObject.GetComponent<HorizontalLayoutGroup>();
        rowLayout.spacing = 6f;
        rowLayout.childAlignment = TextAnchor.MiddleCenter;
        rowLayout.childControlWidth = true;
        rowLayout.childControlHeight = true;
        rowLayout.childForceExpandWidth = true;
        rowLayout.childForceExpandHeight = true;

        // An assigned button is reused and stays where it is. Only missing buttons are created
        // inside the new row.
        if (updateCheckButton == null)
        {
            updateCheckButton = CreateRuntimeAutomationPresetButton(rowObject.transform, "BtnCheckUpdates", "Check Updates", 1.15f);
        }

        if (updateDownloadButton == null)
        {
            updateDownloadButton = CreateRuntimeAutomationPresetButton(rowObject.transform, "BtnDownloadUpdate", "Download", 0.85f);
        }

        GameObject statusObject = new GameObject("UpdateStatus", typeof(RectTransform), typeof(LayoutElement));
        statusObject.transform.SetParent(rootObject.transform, false);
        statusObject.GetComponent<LayoutElement>().preferredHeight = 62f;

        // The status text starts from BuildShortStatus(null), the text shown before any check
        // result exists.
        updateStatusText = statusObject.AddComponent<TextMeshProUGUI>();
        updateStatusText.text = SelbeDexUpdateService.BuildShortStatus(null);
        updateStatusText.fontSize = 11f;
        updateStatusText.enableWordWrapping = true;
        updateStatusText.overflowMode = TextOverflowModes.Ellipsis;
        updateStatusText.alignment = TextAlignmentOptions.TopLeft;
        updateStatusText.color = new Color(0.77f, 0.84f, 0.94f, 0.94f);
    }

    /// <summary>
    /// Wires whichever update buttons exist, then shows the last known check result. Status and
    /// download availability are therefore correct before the user checks.
    /// </summary>
    private void BindUpdateControls()
    {
        if (updateCheckButton != null)
        {
            BindButton(updateCheckButton, CheckForUpdatesFromUi, "updateCheckButton");
        }

        if (updateDownloadButton != null)
        {
            BindButton(updateDownloadButton, OpenUpdateDownloadFromUi, "updateDownloadButton");
        }

        RefreshUpdateStatus(SelbeDexUpdateService.LastResult);
    }

    /// <summary>
    /// Stops any check still running so that only the new check's callback updates the UI. A
    /// stopped check never invokes its callback. The button stays disabled until the new callback
    /// re-enables it.
    /// </summary>
    private void CheckForUpdatesFromUi()
    {
        if (updateCheckCoroutine != null)
        {
            StopCoroutine(updateCheckCoroutine);
        }

        if (updateCheckButton != null)
        {
            updateCheckButton.interactable = false;
        }

        if (updateStatusText != null)
        {
            updateStatusText.text = "Checking updates...\nCurrent: " + Application.version;
        }

        // The callback clears the coroutine handle, re-enables the button, refreshes the status
        // from the result, and shows a message that depends on updateAvailable.
        updateCheckCoroutine = StartCoroutine(SelbeDexUpdateService.CheckForUpdates(delegate(SelbeDexUpdateCheckResult result)
        {
            updateCheckCoroutine = null;
            if (updateCheckButton != null)
            {
                updateCheckButton.interactable = true;
            }

            RefreshUpdateStatus(result);
            ShowMessage(result.updateAvailable ? "Update available." : "Update check finished.");
        }));
    }

    /// <summary>
    /// Acts on LastResult, not on a fresh check. The message follows CanOpenDirectDownload for that
    /// same result.
    /// </summary>
    private void OpenUpdateDownloadFromUi()
    {
        SelbeDexUpdateService.OpenDownloadPage(SelbeDexUpdateService.LastResult);
        ShowMessage(SelbeDexUpdateService.CanOpenDirectDownload(SelbeDexUpdateService.LastResult)
            ? "Opening the 4D Shapes download page."
            : "Updates are managed by this build's storefront.");
    }

    /// <summary>
    /// The download button is interactable only when CanOpenDirectDownload accepts this result.
    /// Each control is skipped if unassigned.
    /// </summary>
    private void RefreshUpdateStatus(SelbeDexUpdateCheckResult result)
    {
        if (updateStatusText != null)
        {
            updateStatusText.text = SelbeDexUpdateService.BuildShortStatus(result);
        }

        if (updateDownloadButton != null)
        {
            updateDownloadButton.interactable = SelbeDexUpdateService.CanOpenDirectDownload(result);
        }
    }

    /// <summary>
    /// Used by the refresh button: verifies the license again and announces the resulting state.
    /// </summary>
    private void RefreshDevLicenseStatus()
    {
        RefreshDevLicenseStatus(true, true);
    }

    /// <summary>
    /// Without a status text it returns before doing anything, including verification. Otherwise
    /// verifyNow false reuses LicenseGateService.LastResult, unless there is none yet, in which
    /// case it verifies anyway.
    /// </summary>
    private void RefreshDevLicenseStatus(bool verifyNow, bool publishMessage)
    {
        if (devLicenseStatusText == null)
        {
            return;
        }

        LicenseVerificationResult result = verifyNow || LicenseGateService.LastResult == null
            ? LicenseGateService.VerifyStartupLicense()
            : LicenseGateService.LastResult;

        devLicenseStatusText.text = BuildDevLicenseStatusText(result);
        if (publishMessage)
        {
            ShowMessage(string.Format("License status: {0}", result.state));
        }
    }

    /// <summary>
    /// A null result shows the Unknown state, and a blank token source shows "none". The Licensee
    /// line is appended only when the payload has a non-blank licensee. Otherwise the text ends at
    /// the Scope line.
    /// </summary>
    private string BuildDevLicenseStatusText(LicenseVerificationResult result)
    {
        LicenseGateSettings settings = LicenseGateService.Settings;
        string state = result != null ? result.state.ToString() : LicenseGateState.Unknown.ToString();
        string source = result != null && !string.IsNullOrWhiteSpace(result.tokenSource)
            ? result.tokenSource
            : "none";
        string licensee = result != null && result.payload != null && !string.IsNullOrWhiteSpace(result.payload.licensee)
            ? "\nLicensee: " + result.payload.licensee
            : string.Empty;

        return string.Format(
            "Product: {0}\nStorefront: {1} | Mode: {2}\nState: {3}\nSource: {4}\nToken path: {5}\nDevice ID: {6}\nActivation: {7}\nScope: {8}{9}",
            settings.productId,
            settings.storefront,
            settings.mode,
            state,
            source,
            LicenseGateService.GetPersistentTokenPath(),
            LicenseGateService.GetDeviceActivationId(),
            LicenseGateService.GetDirectActivationSummary(settings),
            LicenseGateService.BuildStorefrontScopeSummary(settings),
            licensee);
    }

    /// <summary>
    /// Checks in order for a key, then for an endpoint. Either failure shows a message and
    /// redisplays the cached status. The key is trimmed before it is sent, so surrounding spaces
    /// are not part of the activation request.
    /// </summary>
    private void ActivateDirectLicense()
    {
        string licenseKey = devLicenseKeyInput != null ? devLicenseKeyInput.text : string.Empty;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            ShowMessage("Enter a license key before activating this device.");
            RefreshDevLicenseStatus(false, false);
            return;
        }

        string endpoint = LicenseGateService.ResolveDirectActivationEndpoint(null);
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            ShowMessage("License activation server is not configured.");
            RefreshDevLicenseStatus(false, false);
            return;
        }

        StartCoroutine(ActivateDirectLicenseCoroutine(endpoint, licenseKey.Trim()));
    }

    /// <summary>
    /// accepted stays false and activationError stays null unless the server callback runs. A
    /// missing callback is therefore reported as a failure.
    /// </summary>
    private IEnumerator ActivateDirectLicenseCoroutine(string endpoint, string licenseKey)
    {
        string activationError = null;
        bool accepted = false;
        yield return LicenseGateService.ActivateDirectLicenseOnServer(
            endpoint,
            licenseKey,
            (passed, error) =>
            {
                accepted = passed;
                activationError = error;
            });

        // On success the license is verified again so the status shows the new state rather than
        // the cached one. On failure only the cached result is shown.
        if (accepted)
        {
            RefreshDevLicenseStatus(true, false);
            ShowMessage("License activated on this device.");
        }
        else
        {
            ShowMessage("License activation failed: " + activationError);
            RefreshDevLicenseStatus(false, false);
        }
    }

    /// <summary>
    /// Copies the activation device ID to the system clipboard and the log, then refreshes the
    /// status without re-verifying.
    /// </summary>
    private void CopyLicenseDeviceId()
    {
        string deviceId = LicenseGateService.GetDeviceActivationId();
        GUIUtility.systemCopyBuffer = deviceId;
        Debug.Log("4D Shapes license activation device ID: " + deviceId);
        ShowMessage("License device ID copied to clipboard.");
        RefreshDevLicenseStatus(false, false);
    }

    /// <summary>
    /// Same flow as copying the device ID, but for the persistent token file path.
    /// </summary>
    private void ShowLicenseTokenPath()
    {
        string path = LicenseGateService.GetPersistentTokenPath();
        GUIUtility.systemCopyBuffer = path;
        Debug.Log("4D Shapes license token path: " + path);
        ShowMessage("License token path copied to clipboard.");
        RefreshDevLicenseStatus(false, false);
    }

    /// <summary>
    /// Passes three guards in order: the storefront must be Dev, an embedded token must load, and
    /// installing it must succeed. Each failure stops with a message. Only after a successful
    /// install is the license verified again.
    /// </summary>
    private void InstallEmbeddedDebugLicenseToken()
    {
        LicenseGateSettings settings = LicenseGateService.Settings;
        if (settings.storefront != LicenseGateStorefront.Dev)
        {
            ShowMessage("Test license token install is only available in Dev storefront mode.");
            RefreshDevLicenseStatus(false, false);
            return;
        }

        string token;
        if (!LicenseGateService.TryLoadEmbeddedDebugToken(settings, out token))
        {
            ShowMessage("No embedded test license token is configured.");
            RefreshDevLicenseStatus(false, false);
            return;
        }

        string installError;
        if (!LicenseGateService.TryInstallSignedToken(token, settings, out installError))
        {
            ShowMessage("Test license install failed: " + installError);
            RefreshDevLicenseStatus(false, false);
            return;
        }

        RefreshDevLicenseStatus(true, false);
        ShowMessage("Test license token installed.");
    }

    /// <summary>
    /// Starts the report with a completion callback, then immediately shows the reporter's current
    /// LastReportResult message. OnRuntimeBugReportCompleted later replaces that message with the
    /// final result.
    /// </summary>
    private void GenerateRuntimeBugReport()
    {
        if (runtimeDiagnosticsReporter == null)
        {
            SetBugReportStatus("Bug reporting is not configured in this build.");
            return;
        }

        runtimeDiagnosticsReporter.GenerateAndSubmitBugReportFromUi(OnRuntimeBugReportCompleted);
        // Refreshing right after starting lets the buttons reflect an upload the reporter marks as
        // in progress.
        SetBugReportStatus(runtimeDiagnosticsReporter.LastReportResult.message);
        RefreshBugReportUiState();
    }

    /// <summary>
    /// Completion callback: shows the result message and re-enables or disables the buttons from
    /// the reporter's current state.
    /// </summary>
    private void OnRuntimeBugReportCompleted(RuntimeDiagnosticsReportResult result)
    {
        SetBugReportStatus(result.message);
        RefreshBugReportUiState();
    }

    /// <summary>
    /// Requests an upload from the reporter, then shows its latest result message and refreshes the
    /// buttons.
    /// </summary>
    private void CreateRuntimeBugReportUploadRequest()
    {
        if (runtimeDiagnosticsReporter == null)
        {
            SetBugReportStatus("Bug report upload helper is not configured in this build.");
            return;
        }

        runtimeDiagnosticsReporter.CreateUploadRequestFromUi();
        SetBugReportStatus(runtimeDiagnosticsReporter.LastReportResult.message);
        RefreshBugReportUiState();
    }

    /// <summary>
    /// The reporter's message is shown whether the folder opened or not. On failure it is also
    /// written to the breadcrumb log under the "bug-report" category.
    /// </summary>
    private void OpenRuntimeBugReportFolder()
    {
        if (runtimeDiagnosticsReporter == null)
        {
            SetBugReportStatus("Bug report folder is not configured in this build.");
            return;
        }

        string message;
        bool opened = runtimeDiagnosticsReporter.TryOpenReportFolder(true, out message);
        SetBugReportStatus(message);

        if (!opened)
        {
            RuntimeBreadcrumbLog.Write("bug-report", message);
        }

        RefreshBugReportUiState();
    }

    /// <summary>
    /// Delegates the copy to the reporter, then shows its LastReportResult message and refreshes
    /// the buttons.
    /// </summary>
    private void CopyRuntimeBugReportFolderPath()
    {
        if (runtimeDiagnosticsReporter == null)
        {
            SetBugReportStatus("Bug report folder is not configured in this build.");
            return;
        }

        runtimeDiagnosticsReporter.CopyReportFolderPathFromUi();
        SetBugReportStatus(runtimeDiagnosticsReporter.LastReportResult.message);
        RefreshBugReportUiState();
    }

    /// <summary>
    /// The report button needs a reporter and no upload in progress. The upload-request button also
    /// needs a configured upload endpoint. For example, with a reporter, no endpoint and no upload
    /// running, only the report button is interactable.
    /// </summary>
    private void RefreshBugReportUiState()
    {
        bool hasReporter = runtimeDiagnosticsReporter != null;
        bool hasUploadEndpoint = hasReporter && RuntimeBreadcrumbUpload.IsConfiguredEndpoint(runtimeDiagnosticsReporter.uploadEndpoint);
        bool uploadInProgress = hasReporter && runtimeDiagnosticsReporter.BugReportUploadInProgress;

        if (reportBugButton != null)
        {
            reportBugButton.interactable = hasReporter && !uploadInProgress;
        }

        if (bugReportUploadRequestButton != null)
        {
            bugReportUploadRequestButton.interactable = hasUploadEndpoint && !uploadInProgress;
        }
    }

    /// <summary>
    /// A null or blank message is replaced by a fallback. The text goes to both the status label
    /// and ShowMessage.
    /// </summary>
    private void SetBugReportStatus(string message)
    {
        string statusMessage = string.IsNullOrWhiteSpace(message)
            ? "Bug report status unavailable."
            : message;

        if (bugReportStatusText != null)
        {
            bugReportStatusText.text = statusMessage;
        }

        ShowMessage(statusMessage);
    }

    /// <summary>
    /// An assigned toggle's value is used as given. When a toggle is missing, numbering and vertex
    /// markers fall back to the selected shape's setting, or false with no shape. Edge and face
    /// markers fall back to true when there is no manager or shape. Shading, parallel overlay and
    /// high contrast default to false.
    /// </summary>
    private void ApplyVisualStateFromUi()
    {
        bool showNumbering = numberingToggle != null
            ? numberingToggle.isOn
            : geometryManager != null && geometryManager.GetCurrentShape() != null && geometryManager.GetSelectedShapeLabelsVisible();

        bool showVertexMarkers = vertexToggle != null
            ? vertexToggle.isOn
            : geometryManager != null && geometryManager.GetCurrentShape() != null && geometryManager.GetSelectedShapeVerticesVisible();

        bool showEdgeMarkers = edgeToggle != null
            ? edgeToggle.isOn
            : geometryManager == null || geometryManager.GetCurrentShape() == null || geometryManager.GetSelectedShapeEdgesVisible();

        bool showFaceMarkers = faceToggle != null
            ? faceToggle.isOn
            : geometryManager == null || geometryManager.GetCurrentShape() == null || geometryManager.GetSelectedShapeFacesVisible();

        bool shadingEnabled = shadingToggle != null && shadingToggle.isOn;
        bool parallelOverlayEnabled = parallelOverlayToggle != null && parallelOverlayToggle.isOn;
        bool highContrastEnabled = highContrastToggle != null && highContrastToggle.isOn;

        // One numbering flag drives vertex, edge and face label visibility as well as the overall
        // label switch.
        if (labelManager != null)
        {
            labelManager.SetVisibility(LabelType.Vertex, showNumbering);
            labelManager.SetVisibility(LabelType.Edge, showNumbering);
            labelManager.SetVisibility(LabelType.Face, showNumbering);
            labelManager.ToggleLabels(showNumbering);
        }

        // Selection visibility is applied only when a shape is loaded.
        if (geometryManager != null && geometryManager.GetCurrentShape() != null)
        {
            geometryManager.SetSelectionLabelsVisible(showNumbering);
            geometryManager.SetSelectionVerticesVisible(showVertexMarkers);
            geometryManager.SetSelectionEdgesVisible(showEdgeMarkers);
            geometryManager.SetSelectionFacesVisible(showFaceMarkers);
        }

        shadingManager?.SetShadingEnabled(shadingEnabled);
        overlayManager?.SetOverlayActive(parallelOverlayEnabled);
        themeManager?.SetHighContrast(highContrastEnabled);
        // Layouts are refreshed after all visual settings are applied.
        RefreshInlineVisualSizeControlsLayout();
        ApplyDesktopEffectSubsectionLayout();
    }

    /// <summary>
    /// Only forwards the space to geometryManager.SetSpace. Without a manager it logs a warning and
    /// changes nothing.
    /// </summary>
    private void SetSpaceAndReload(Shape4D.GeometrySpaceType space)
    {
        if (geometryManager == null)
        {
            Debug.LogWarning("UIManager: geometryManager is not assigned.");
            return;
        }

        geometryManager.SetSpace(space);
    }

    /// <summary>
    /// Reloads the current shape in place of itself, which returns it to its loaded state through
    /// LoadShapeReplacingCurrent.
    /// </summary>
    private void ResetAll()
    {
        if (geometryManager == null)
        {
            Debug.LogWarning("UIManager: geometryManager is not assigned.");
            return;
        }

        geometryManager.LoadShapeReplacingCurrent(geometryManager.currentShape);
        Debug.Log("UIManager: Reset triggered");
    }

    /// <summary>
    /// The message is shown before quitting. Application.Quit has no effect in the Unity editor.
    /// </summary>
    private void ExitGame()
    {
        ShowMessage("Exiting application.");
        Application.Quit();
    }

    /// <summary>
    /// Public so other components can set the mode label. Nothing happens if modeText is
    /// unassigned.
    /// </summary>
    public void UpdateModeDisplay(string modeName)
    {
        if (modeText != null)
        {
            modeText.text = "Mode: " + modeName;
        }
    }

    private void OnModeChanged(InteractionMode mode)
    {
        UpdateModeDisplay(mode.ToString());
    }

    /// <summary>
    /// The shape type argument is ignored. Controls are re-read from the geometry manager, and
    /// SetIsOnWithoutNotify updates toggles without invoking their listeners, so loading a shape
    /// does not push these values back into geometry.
    /// </summary>
    private void OnShapeLoaded(Shape4D.Shape4DType _)
    {
        SyncShapeDialValuesFromGeometry();

        if (autoRotateToggle != null && geometryManager != null)
        {
            bool enabled = geometryManager.GetSelectedShapeAutoRotation();
            autoRotateToggle.SetIsOnWithoutNotify(enabled);
        }

        SyncWanderPlaneTogglesFromGeometry();
        if (multiShapeModeToggle != null && geometryManager != null)
        {
            multiShapeModeToggle.SetIsOnWithoutNotify(geometryManager.IsMultiShapeModeEnabled());
        }
        SyncSmoothSurfaceControlPresentation();
    }
}
