/*
 * Reads an equation image from the app's persistent scan folder, turns it into text through an
 * HTTP chat/vision service, an HTTP OCR service or a local tesseract process, and hands that text
 * to the surface grapher as a custom expression. Each public entry point starts ScanRoutine as a
 * coroutine. For each image, ScanRoutine tries providers in order and stops at the first non-blank
 * text; if every provider fails, it puts the path in a retry queue. Update drains that queue on a
 * timer, and the scanInFlight flag keeps a second routine from starting while one runs. Awake
 * resolves the endpoint, model, key and provider mode from inspector fields, PlayerPrefs and
 * environment variables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public class GraphEquationScanner : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs keys that Awake reads back. The API key and provider mode are saved here when
    /// set; the endpoint and model are saved only when ConfigureLlmVision is called with persist.
    /// </summary>
    private const string ApiKeyPrefKey = "GraphEquationScanner.LlmVisionApiKey";
    private const string EndpointPrefKey = "GraphEquationScanner.LlmVisionEndpoint";
    private const string ModelPrefKey = "GraphEquationScanner.LlmVisionModel";
    private const string ProviderPrefKey = "GraphEquationScanner.ProviderMode";

    [Header("References")]
    public FunctionSurfaceGrapher grapher;

    [Header("Scan Folder")]
    public string scanFolderName = "EquationScans";
    /// <summary>
    /// Each file's Extension is lower-cased before comparison, so these entries must be lower-case
    /// and include the leading dot.
    /// </summary>
    public string[] imageExtensions = { ".png", ".jpg", ".jpeg" };

    [Header("Providers")]
    public EquationScanProviderMode providerMode = EquationScanProviderMode.Auto;
    [Tooltip("OpenAI-style chat/vision endpoint; empty uses MINEMEX_LLM_VISION_ENDPOINT.")]
    public string llmVisionEndpoint = string.Empty;
    [Tooltip("Empty uses MINEMEX_LLM_VISION_MODEL.")]
    public string llmVisionModel = string.Empty;
    [Tooltip("OpenAI-style chat/vision endpoint of the OCR service; empty uses MINEMEX_OCR_ENDPOINT.")]
    public string remoteOcrEndpoint = string.Empty;
    [Tooltip("Empty uses MINEMEX_TESSERACT_PATH, else tesseract on the PATH.")]
    public string tesseractExecutable = string.Empty;
    /// <summary>
    /// Used both as the UnityWebRequest timeout and as the real-time limit on waiting for tesseract
    /// output, in seconds.
    /// </summary>
    public int requestTimeoutSeconds = 45;

    [Header("Retry")]
    public float retryIntervalSeconds = 60f;

    /// <summary>
    /// Image paths for which every provider failed. Each path is kept once, and the whole list is
    /// emptied when a retry starts.
    /// </summary>
    private readonly List<string> retryQueue = new List<string>();
    private string llmVisionApiKey = string.Empty;
    /// <summary>
    /// Holds the expression as the grapher normalised it after the last successful apply, not the
    /// raw recognised text.
    /// </summary>
    private string lastEquation = string.Empty;
    private bool scanInFlight;
    /// <summary>
    /// Compared with Time.unscaledTime, so a timeScale of zero does not hold retries back.
    /// </summary>
    private float nextRetryAt;

    /// <summary>
    /// Coroutines cannot return values, so provider coroutines fill this object instead. The error
    /// is read only when the text is blank.
    /// </summary>
    private sealed class ScanAttempt
    {
        public string text;
        public string error;
    }

    /// <summary>
    /// These classes mirror the choices[0].message.content shape of a chat completion answer.
    /// JsonUtility needs Serializable classes with public fields and skips JSON members that have
    /// no matching field.
    /// </summary>
    [Serializable]
    private class ChatResponse
    {
        public ChatChoice[] choices;
    }

    [Serializable]
    private class ChatChoice
    {
        public ChatMessage message;
    }

    [Serializable]
    private class ChatMessage
    {
        public string content;
    }

    private void Awake()
    {
        // A saved key wins; the environment variable only serves as the default when nothing is
        // stored under the key.
        llmVisionApiKey = PlayerPrefs.GetString(ApiKeyPrefKey, Environment.GetEnvironmentVariable("MINEMEX_LLM_VISION_API_KEY") ?? string.Empty);
        // The order is inspector value, then saved value, then environment. FirstSet skips empty
        // entries, so a saved empty endpoint falls through to the environment.
        llmVisionEndpoint = FirstSet(llmVisionEndpoint, PlayerPrefs.GetString(EndpointPrefKey), Environment.GetEnvironmentVariable("MINEMEX_LLM_VISION_ENDPOINT"));
        // Same order as the endpoint, with a built-in model name last, so the request always names
        // a model.
        llmVisionModel = FirstSet(llmVisionModel, PlayerPrefs.GetString(ModelPrefKey), Environment.GetEnvironmentVariable("MINEMEX_LLM_VISION_MODEL"), "gpt-4o-mini");
        // The OCR endpoint and tesseract path have no saved setting. With nothing set, the bare
        // executable name is left for the OS to resolve on the PATH.
        remoteOcrEndpoint = FirstSet(remoteOcrEndpoint, Environment.GetEnvironmentVariable("MINEMEX_OCR_ENDPOINT"));
        tesseractExecutable = FirstSet(tesseractExecutable, Environment.GetEnvironmentVariable("MINEMEX_TESSERACT_PATH"), "tesseract");
        providerMode = (EquationScanProviderMode)PlayerPrefs.GetInt(ProviderPrefKey, (int)providerMode);
    }

    private void Update()
    {
        // Automatic retry runs only when something is queued, no scan is running and the timer has
        // passed. RetryQueuedScansNow moves the timer forward itself.
        if (retryQueue.Count > 0 && !scanInFlight && Time.unscaledTime >= nextRetryAt)
        {
            RetryQueuedScansNow(false);
        }
    }

    public string EnsureAndGetScanFolderPath()
    {
        string path = Path.Combine(Application.persistentDataPath, scanFolderName);
        Directory.CreateDirectory(path);
        return path;
    }

    public void ScanLatestImage()
    {
        string folder = EnsureAndGetScanFolderPath();
        // Picks the most recently written file whose lower-cased extension is listed; all other
        // files in the folder are ignored.
        FileInfo latest = new DirectoryInfo(folder).GetFiles()
            .Where(file => imageExtensions.Contains(file.Extension.ToLowerInvariant()))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault();

        if (latest == null)
        {
            GameEventBus.PublishMessage($"No equation image ({string.Join(", ", imageExtensions)}) in {folder}.");
            return;
        }

        ScanImageFile(latest.FullName);
    }

    public void ScanImageFile(string imagePath)
    {
        // ScanRoutine sets the flag before its first yield, and Unity runs a newly started
        // coroutine synchronously up to that yield. So a second call in the same frame is already
        // refused.
        if (scanInFlight)
        {
            GameEventBus.PublishMessage("An equation scan is already running.");
            return;
        }

        StartCoroutine(ScanRoutine(new List<string> { imagePath }));
    }

    public void ReapplyLastEquation()
    {
        if (string.IsNullOrEmpty(lastEquation))
        {
            GameEventBus.PublishMessage("No scanned equation to reapply.");
            return;
        }

        ApplyRecognizedText(lastEquation, "last scan");
    }

    public void SetLlmVisionApiKey(string apiKey, bool persist)
    {
        // Null becomes empty, and an empty key means no Authorization header is sent.
        llmVisionApiKey = (apiKey ?? string.Empty).Trim();
        if (persist)
        {
            PlayerPrefs.SetString(ApiKeyPrefKey, llmVisionApiKey);
            PlayerPrefs.Save();
        }

        GameEventBus.PublishMessage(persist ? "LLM vision API key saved." : "LLM vision API key set for this session.");
    }

    public void ClearLlmVisionApiKey()
    {
        llmVisionApiKey = string.Empty;
        // With the saved key removed, Awake falls back to the environment variable on the next
        // start.
        PlayerPrefs.DeleteKey(ApiKeyPrefKey);
        PlayerPrefs.Save();
        GameEventBus.PublishMessage("LLM vision API key cleared.");
    }

    public void ConfigureLlmVision(string endpoint, string model, bool persist)
    {
        // An empty endpoint is accepted. It turns the LLM vision provider off, which then fails
        // with "no LLM vision endpoint configured".
        llmVisionEndpoint = (endpoint ?? string.Empty).Trim();
        // A blank model keeps the current one. For example, ConfigureLlmVision("", "", false)
        // clears the endpoint and leaves the model unchanged.
        llmVisionModel = FirstSet((model ?? string.Empty).Trim(), llmVisionModel);
        if (persist)
        {
            PlayerPrefs.SetString(EndpointPrefKey, llmVisionEndpoint);
            PlayerPrefs.SetString(ModelPrefKey, llmVisionModel);
            PlayerPrefs.Save();
        }

        GameEventBus.PublishMessage(string.IsNullOrEmpty(llmVisionEndpoint)
            ? "LLM vision endpoint cleared."
            : $"LLM vision: {llmVisionModel} at {llmVisionEndpoint}");
    }

    public void CycleProviderMode(bool announce)
    {
        int count = Enum.GetValues(typeof(EquationScanProviderMode)).Length;
        // Steps to the next enum value and relies on the values running from 0 to count-1. From
        // the last value, (last + 1) % count gives 0 and wraps to the first.
        providerMode = (EquationScanProviderMode)(((int)providerMode + 1) % count);
        PlayerPrefs.SetInt(ProviderPrefKey, (int)providerMode);
        PlayerPrefs.Save();
        if (announce)
        {
            GameEventBus.PublishMessage($"Equation scan provider: {providerMode}");
        }
    }

    public void RetryQueuedScansNow(bool announce)
    {
        // The timer restarts on every call, manual or automatic, even one that returns early. A
        // retryIntervalSeconds of 0 still waits 1 second.
        nextRetryAt = Time.unscaledTime + Mathf.Max(1f, retryIntervalSeconds);
        if (retryQueue.Count == 0 || scanInFlight)
        {
            if (announce)
            {
                GameEventBus.PublishMessage(scanInFlight ? "An equation scan is already running." : "No queued equation scans.");
            }

            return;
        }

        // Queued files deleted since they failed are dropped without a message. The list may end
        // up empty, in which case the routine only sets and clears scanInFlight.
        List<string> paths = retryQueue.Where(File.Exists).ToList();
        // Cleared before scanning, so paths that fail again are re-added by ScanRoutine.
        retryQueue.Clear();
        if (announce)
        {
            GameEventBus.PublishMessage($"Retrying {paths.Count} queued equation scan(s).");
        }

        StartCoroutine(ScanRoutine(paths));
    }

    public void ClearRetryQueue(bool announce)
    {
        int count = retryQueue.Count;
        retryQueue.Clear();
        if (announce)
        {
            GameEventBus.PublishMessage($"Cleared {count} queued equation scan(s).");
        }
    }

    private IEnumerator ScanRoutine(List<string> imagePaths)
    {
        scanInFlight = true;
        foreach (string imagePath in imagePaths)
        {
            // Auto tries the LLM vision service first, then the OCR service, then local tesseract.
            // Any other mode tries only itself.
            EquationScanProviderMode[] modes = providerMode == EquationScanProviderMode.Auto
                ? new[] { EquationScanProviderMode.LlmVision, EquationScanProviderMode.RemoteOcr, EquationScanProviderMode.LocalTesseract }
                : new[] { providerMode };
            List<string> errors = new List<string>();
            string text = null;
            foreach (EquationScanProviderMode mode in modes)
            {
                ScanAttempt attempt = new ScanAttempt();
                // Yielding an IEnumerator makes Unity run it as a nested coroutine and resume here
                // when it finishes, so attempt is filled by the next line.
                yield return mode == EquationScanProviderMode.LocalTesseract
                    ? RunTesseract(imagePath, attempt)
                    : PostVisionRequest(mode, imagePath, attempt);
                // Whitespace-only text counts as a failure, and the provider's error string is
                // recorded instead.
                if (!string.IsNullOrWhiteSpace(attempt.text))
                {
                    text = attempt.text;
                    break;
                }

                // Produces entries such as "RemoteOcr: no OCR endpoint configured", joined with ";
                // " in the retry message.
                errors.Add($"{mode}: {attempt.error}");
            }

            // Text that the grapher refuses is reported by ApplyRecognizedText but is not queued
            // for retry.
            if (text != null)
            {
                ApplyRecognizedText(text, Path.GetFileName(imagePath));
                continue;
            }

            // A path that fails repeatedly stays queued once, so two failed scans of one photo
            // count as one queued scan.
            if (!retryQueue.Contains(imagePath))
            {
                retryQueue.Add(imagePath);
            }

            // Each failure pushes the automatic retry a full interval away from now.
            nextRetryAt = Time.unscaledTime + Mathf.Max(1f, retryIntervalSeconds);
            GameEventBus.PublishMessage($"Equation scan of {Path.GetFileName(imagePath)} queued for retry ({retryQueue.Count} queued): {string.Join("; ", errors)}");
        }

        scanInFlight = false;
    }

    /// <summary>
    /// Sends the image as a base64 data URL in a single chat-completions POST and reads the first
    /// choice's message content. Both remote modes use this request shape and differ only in
    /// endpoint, prompt and whether the API key is sent.
    /// </summary>
    private IEnumerator PostVisionRequest(EquationScanProviderMode mode, string imagePath, ScanAttempt attempt)
    {
        bool ocr = mode == EquationScanProviderMode.RemoteOcr;
        string endpoint = ocr ? remoteOcrEndpoint : llmVisionEndpoint;
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            attempt.error = ocr ? "no OCR endpoint configured" : "no LLM vision endpoint configured";
            yield break;
        }

        endpoint = endpoint.Trim().TrimEnd('/');
        if (!endpoint.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
        {
            endpoint += "/chat/completions";
        }

        string prompt = ocr
            ? "Transcribe all text in this image exactly, one line per line."
            : "Read the math equation in this image and answer with it only, as z = f(x,y) in plain calculator syntax (use ^, *, sqrt, sin, exp, pi).";
        // Any extension other than .png is labelled jpeg in the data URL.
        string imageType = imagePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "png" : "jpeg";
        string imageData;
        try
        {
            // Any read failure becomes this provider's error instead of an exception.
            imageData = Convert.ToBase64String(File.ReadAllBytes(imagePath));
        }
        catch (Exception exception)
        {
            attempt.error = "unreadable image: " + exception.Message;
            yield break;
        }

        // Built by hand. Only the model and prompt go through JsonEscape, because base64 text
        // contains no quotes or backslashes. The model field carries llmVisionModel for the OCR
        // service too. Temperature 0 asks for a repeatable answer, and max_tokens caps its length.
        string json = "{\"model\":\"" + JsonEscape(llmVisionModel) + "\",\"temperature\":0,\"max_tokens\":300,\"messages\":[{\"role\":\"user\",\"content\":["
            + "{\"type\":\"text\",\"text\":\"" + JsonEscape(prompt) + "\"},"
            + "{\"type\":\"image_url\",\"image_url\":{\"url\":\"data:image/" + imageType + ";base64," + imageData + "\"}}]}]}";

        // The using block disposes the request and its handlers on every exit, including the yield
        // break branches.
        using (UnityWebRequest request = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST))
        {
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = requestTimeoutSeconds;
            request.SetRequestHeader("Content-Type", "application/json");
            // The key goes only to the LLM vision service; the OCR host never receives an
            // Authorization header.
            if (!ocr && !string.IsNullOrEmpty(llmVisionApiKey))
            {
                request.SetRequestHeader("Authorization", "Bearer " + llmVisionApiKey);
            }

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                // Covers connection errors, timeouts and HTTP error statuses. The text starts with
                // the status code, such as "503 ...", which the tests match on.
                attempt.error = $"{request.responseCode} {request.error}";
                yield break;
            }

            ChatResponse response = null;
            try
            {
                // JsonUtility throws ArgumentException on malformed JSON. A well-formed body of
                // another shape parses with null fields and ends as "empty answer".
                response = JsonUtility.FromJson<ChatResponse>(request.downloadHandler.text);
            }
            catch (ArgumentException exception)
            {
                attempt.error = "unreadable answer: " + exception.Message;
                yield break;
            }

            attempt.text = response != null && response.choices != null && response.choices.Length > 0 && response.choices[0].message != null
                ? response.choices[0].message.content
                : null;
            // Set unconditionally, but ScanRoutine reads it only when the text above is blank.
            attempt.error = "empty answer";
        }
    }

    /// <summary>
    /// Runs tesseract with the image path and "stdout" as the output base, so the recognised text
    /// arrives on standard output. The output is read asynchronously and polled once per frame, so
    /// frames keep rendering while the process works.
    /// </summary>
    private IEnumerator RunTesseract(string imagePath, ScanAttempt attempt)
    {
        Process process;
        try
        {
            // The path is quoted so spaces survive argument parsing. UseShellExecute must be false
            // for output redirection.
            process = Process.Start(new ProcessStartInfo(tesseractExecutable, "\"" + imagePath + "\" stdout")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
        }
        catch (Exception exception)
        {
            attempt.error = "tesseract unavailable (" + exception.Message + ")";
            yield break;
        }

        using (process)
        {
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            // Measured in real time since startup; with the default 45, the loop gives up 45
            // seconds after it begins.
            float deadline = Time.realtimeSinceStartup + requestTimeoutSeconds;
            while (!output.IsCompleted && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            // Once output is complete, the process gets up to one more second to exit, and this
            // wait blocks the frame. A read timeout, a late exit or a non-zero exit code each fail
            // the attempt.
            if (!output.IsCompleted || !process.WaitForExit(1000) || process.ExitCode != 0)
            {
                attempt.error = "tesseract failed";
                if (!process.HasExited)
                {
                    process.Kill();
                }

                yield break;
            }

            attempt.text = output.Result;
            // Read only when the output is blank, such as for an image with no text.
            attempt.error = "no text found";
        }
    }

    private void ApplyRecognizedText(string text, string source)
    {
        if (grapher == null)
        {
            // The grapher is looked up lazily, including inactive objects, and the result is
            // cached in the field.
            grapher = FindAnyObjectByType<FunctionSurfaceGrapher>(FindObjectsInactive.Include);
        }

        if (grapher == null)
        {
            GameEventBus.PublishMessage("Function graph workspace is not configured.");
            return;
        }

        // The grapher returns the normalised expression or an error. The scan test shows "z = x^2
        // + y" coming back as "x^2+y".
        if (!grapher.TrySetCustomExpression(text, out string expression, out string error))
        {
            GameEventBus.PublishMessage($"No valid equation read from {source}: {error}");
            return;
        }

        // lastEquation changes only on success, so a refused scan keeps the previous equation
        // available to reapply.
        lastEquation = expression;
        GameEventBus.PublishMessage($"Equation scanned from {source}: z={expression}");
    }

    private static string FirstSet(params string[] values)
    {
        // Returns the first argument that is not null, empty or whitespace, or an empty string.
        // For example, (null, " ", "a", "b") gives "a".
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    private static string JsonEscape(string value)
    {
        // Backslashes are doubled before quotes are escaped, because the other order would also
        // double the backslash added for each quote.
        return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
