/*
 * Runs device license activation from the dev license menu as a coroutine, and holds menu state
 * fields for the UIManager partial class. The coroutine disables the activate button and shows a
 * status line. It then builds a request through LicenseGateService, POSTs it as JSON, parses the
 * reply and installs the signed token it returns. Each stage that fails (request build, transport,
 * response parse, token install) logs a breadcrumb, shows a message, re-enables the button and
 * refreshes the status with false before ending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;

public partial class UIManager : MonoBehaviour
{
    private readonly List<Button> runtimeAutomationPresetButtons = new List<Button>();
    private readonly List<GeometryManager.FavoritePresetSummary> runtimeAutomationPresetButtonSummaries = new List<GeometryManager.FavoritePresetSummary>();
    public Button[] vertexEffectModeButtons = Array.Empty<Button>();
    public Button[] edgeEffectModeButtons = Array.Empty<Button>();
    public Button[] faceEffectModeButtons = Array.Empty<Button>();
    private bool editObjectsBackgroundControlsExpanded = true;

    // Message/popup duration
    public float messageDuration = 2f;
    private readonly Queue<string> messageQueue = new Queue<string>();
    /// <summary>
    /// Default theme colors; the theme fields below start from these values.
    /// </summary>
    private static readonly Color DefaultMenuPanelColor = new Color(0.056f, 0.056f, 0.06f, 1f);
    private static readonly Color DefaultMenuButtonColor = new Color(0.145f, 0.145f, 0.155f, 1f);
    private static readonly Color DefaultMenuTabSelectedColor = new Color(0.205f, 0.205f, 0.22f, 1f);
    private static readonly Color DefaultMenuAccentColor = new Color(0f, 0.478f, 1f, 1f);
    private static readonly Color DefaultMenuInputColor = new Color(0.082f, 0.082f, 0.09f, 1f);
    private static readonly Color DefaultMenuBackgroundColor = new Color(0.018f, 0.018f, 0.022f, 1f);
    private readonly List<RectTransform> visualSectionRows = new List<RectTransform>();
    private readonly List<RectTransform> sizeModesSectionRows = new List<RectTransform>();
    private Color menuPanelThemeColor = DefaultMenuPanelColor;
    private Color menuButtonThemeColor = DefaultMenuButtonColor;
    private Color menuAccentThemeColor = DefaultMenuAccentColor;
    private Color menuInputThemeColor = DefaultMenuInputColor;
    private Color menuBackgroundThemeColor = DefaultMenuBackgroundColor;
    private float menuOpacity = 0.995f;
    private float menuTextBrightness = 1f;
    private bool editObjectsPassthroughRequested = true;
    /// <summary>
    /// Both start below any real time or frame number, which begin at zero.
    /// </summary>
    private float lastCatalogLoadAt = -10f;
    private int lastCatalogLoadFrame = -1;
    private string activeControlsCategory = "Shapes";

    /// <summary>
    /// The button stays disabled from the start until one of the five exit branches below
    /// re-enables it.
    /// </summary>
    private IEnumerator SubmitDeviceActivationFromDevLicenseMenu(string endpoint, string licenseKey)
    {
        // Disabling first means a second press can't start another activation while this request
        // is pending.
        if (devLicenseActivateDeviceButton != null)
            devLicenseActivateDeviceButton.interactable = false;

        if (devLicenseStatusText != null)
        {
            devLicenseStatusText.text =
                $"Activating this device...\n" +
                $"Endpoint: {endpoint}\n" +
                $"Device ID: {LicenseGateService.GetDeviceActivationId()}";
        }

        RuntimeBreadcrumbLog.Write(
            "license",
            "ui-activation-start endpoint=" + endpoint);

        // When the request can't be built, the coroutine ends here, before any network call is
        // made.
        if (!LicenseGateService.TryBuildDirectActivationRequest(licenseKey, LicenseGateService.Settings, out LicenseActivationRequest request, out string buildError))
        {
            RuntimeBreadcrumbLog.Write(
                "license",
                "ui-activation-failed request=" + buildError);
            ShowMessage("Activation failed: " + buildError);
            if (devLicenseActivateDeviceButton != null)
                devLicenseActivateDeviceButton.interactable = true;
            RefreshDevLicenseStatus(false, false);
            yield break;
        }

        // JsonUtility serializes only the request's serializable fields, and the body is sent as
        // UTF-8 bytes.
        var json = JsonUtility.ToJson(request);
        var bodyRaw = Encoding.UTF8.GetBytes(json);

        // The using block disposes the request even when the coroutine leaves through a yield
        // break inside it.
        using (var transport = new UnityWebRequest(endpoint, "POST"))
        {
            transport.uploadHandler = new UploadHandlerRaw(bodyRaw);
            transport.downloadHandler = new DownloadHandlerBuffer();
            transport.SetRequestHeader("Content-Type", "application/json");
            // The timeout is in seconds; if it expires, the result is not Success and the branch
            // below handles it.
            transport.timeout = 20;

            yield return transport.SendWebRequest();

            // HTTP error statuses count as ProtocolError and not Success, so a 4xx or 5xx reply
            // lands here even when it has a body.
            if (transport.result != UnityWebRequest.Result.Success)
            {
                RuntimeBreadcrumbLog.Write(
                    "license",
                    "ui-activation-failed transport=" + transport.error);
                ShowMessage($"Activation failed: {transport.error}");
                if (devLicenseActivateDeviceButton != null)
                    devLicenseActivateDeviceButton.interactable = true;
                RefreshDevLicenseStatus(false, false);
                yield break;
            }

            // A missing handler or text becomes an empty string, so the parser never receives
            // null.
            var responseText = transport.downloadHandler?.text ?? string.Empty;
            if (!LicenseGateService.TryParseActivationResponse(
                    responseText,
                    out string signedToken,
                    out string message,
                    out string responseError))
            {
                RuntimeBreadcrumbLog.Write(
                    "license",
                    "ui-activation-failed response=" + responseError);
                ShowMessage($"Activation rejected: {responseError}");
                if (devLicenseActivateDeviceButton != null)
                    devLicenseActivateDeviceButton.interactable = true;
                RefreshDevLicenseStatus(false, false);
                yield break;
            }

            // Parsing and installing are separate checks: a reply can parse and still carry a
            // token that installation rejects.
            if (!LicenseGateService.TryInstallSignedToken(signedToken, out string installError))
            {
                RuntimeBreadcrumbLog.Write(
                    "license",
                    "ui-activation-failed install=" + installError);
                ShowMessage($"Activation token rejected: {installError}");
                if (devLicenseActivateDeviceButton != null)
                    devLicenseActivateDeviceButton.interactable = true;
                RefreshDevLicenseStatus(false, false);
                yield break;
            }

            RuntimeBreadcrumbLog.Write(
                "license",
                "ui-activation-success message=" + message);

            // SetTextWithoutNotify clears the key without firing the input's change listeners.
            if (devLicenseKeyInput != null)
                devLicenseKeyInput.SetTextWithoutNotify(string.Empty);

            if (devLicenseActivateDeviceButton != null)
                devLicenseActivateDeviceButton.interactable = true;

            // This is the only call that passes true as the first argument, which happens only
            // after the token is installed.
            RefreshDevLicenseStatus(true, false);
            // Falls back to fixed text when the server message is blank.
            ShowMessage(string.IsNullOrWhiteSpace(message) ? "Device activated." : message);
        }
    }
}
