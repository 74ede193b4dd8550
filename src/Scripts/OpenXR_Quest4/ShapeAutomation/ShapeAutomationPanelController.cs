/*
 * Holds a copied curve keyframe in a form that is independent of its value range, and runs the
 * request that asks a chat-completion endpoint for an edit plan. The clipboard type divides values
 * and tangents by the source parameter's range and multiplies them by the target's range, so a key
 * copied from one parameter keeps its relative shape when pasted into another. The request
 * coroutine sets aiRequestInFlight and disables the generate button while it waits, then turns
 * them back before it reads the result. Only a reply that passes both content extraction and plan
 * parsing replaces pendingAiPlan; any failure just writes a message to the readout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    private sealed partial class ShapeAutomationLineKeyframeClipboard
    {
        /// <summary>
        /// Values are stored relative to the source range, floored at 0.0001 so a zero range cannot
        /// divide by zero. With min 10, range 20 and value 15, value01 is 0.25, and an out tangent
        /// of 4 becomes 0.2. The value is clamped to 0..1 but the tangents are not. Weighted mode
        /// is kept as its enum name.
        /// </summary>
        public ShapeAutomationLineKeyframeClipboard(Keyframe keyframe, float sourceMin, float sourceRange)
        {
            time = keyframe.time;
            value01 = Mathf.Clamp01((keyframe.value - sourceMin) / Mathf.Max(0.0001f, sourceRange));
            inTangent01 = keyframe.inTangent / Mathf.Max(0.0001f, sourceRange);
            outTangent01 = keyframe.outTangent / Mathf.Max(0.0001f, sourceRange);
            inWeight = keyframe.inWeight;
            outWeight = keyframe.outWeight;
            weightedMode = keyframe.weightedMode.ToString();
        }

        /// <summary>
        /// This reverses the constructor for a new range. With target min 0 and range 2, value01
        /// 0.25 gives 0.5 and a tangent of 0.2 gives 0.4. Time is clamped to 0..1.
        /// </summary>
        public Keyframe ToKeyframe(float targetMin, float targetRange)
        {
            float range = Mathf.Max(0.0001f, targetRange);
            Keyframe keyframe = new Keyframe(
                Mathf.Clamp01(time),
                Mathf.Lerp(targetMin, targetMin + range, Mathf.Clamp01(value01)),
                inTangent01 * range,
                outTangent01 * range,
                inWeight,
                outWeight);
            // The name is parsed without regard to case; a blank or unknown name keeps the mode
            // the Keyframe constructor set.
            if (!string.IsNullOrWhiteSpace(weightedMode)
                && Enum.TryParse(weightedMode, true, out WeightedMode parsed))
                keyframe.weightedMode = parsed;
            return keyframe;
        }
    }

    /// <summary>
    /// This is a coroutine, so it does nothing until it is started with StartCoroutine.
    /// </summary>
    private IEnumerator SendAiCommandRequest(string model, string userPrompt, string endpoint, string apiKey)
    {
        aiRequestInFlight = true;
        SetButtonInteractable(aiGeneratePlanButton, false);
        UpdateReadout("Asking AI for a safe edit plan...");
        UpdateAiPromptHelp("Asking AI for a preview plan. Apply stays disabled until a safe plan is returned.");

        // The request sends a low temperature, a system prompt built by BuildAiSystemPrompt, and
        // the user's text wrapped by BuildAiUserPrompt.
        AiChatCompletionRequest payload = new AiChatCompletionRequest
        {
            model = model,
            temperature = 0.1f,
            messages = new[]
            {
                new AiChatMessage { role = "system", content = BuildAiSystemPrompt() },
                new AiChatMessage { role = "user", content = BuildAiUserPrompt(userPrompt) }
            }
        };

        string json = JsonUtility.ToJson(payload);
        // The using block disposes the request on every exit, including the early yield break
        // returns.
        using (UnityWebRequest request = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST))
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            request.uploadHandler = new UploadHandlerRaw(body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + apiKey);
            request.SetRequestHeader("HTTP-Referer", "https://app-studio.example");
            request.SetRequestHeader("X-Title", "4D Shapes");

            yield return request.SendWebRequest();

            // These two lines run before any result check, so the button comes back after a
            // failure as well as after a success.
            aiRequestInFlight = false;
            SetButtonInteractable(aiGeneratePlanButton, true);

            if (request.result != UnityWebRequest.Result.Success)
            {
                // The response body is added to the message, trimmed, because it often says why
                // the call failed.
                string failureText = request.downloadHandler == null ? string.Empty : request.downloadHandler.text;
                UpdateReadout($"AI request failed: {request.responseCode} {request.error}. {TrimForReadout(failureText)}");
                yield break;
            }

            string responseText = request.downloadHandler == null ? string.Empty : request.downloadHandler.text;
            // Parsing has two stages: the message content is taken out of the chat response, and
            // then that content is read as a command plan.
            if (!TryExtractAiMessageContent(responseText, out string content, out string error))
            {
                UpdateReadout(error);
                yield break;
            }

            if (!TryParseAiCommandPlan(content, out AiShapeCommandPlan plan, out error))
            {
                UpdateReadout(error);
                yield break;
            }

            // This is the only place a plan is stored; a failure above leaves the previous
            // pendingAiPlan as it was.
            pendingAiPlan = plan;
            UpdateAiPlanPreview(plan, "AI plan ready. Review it, then press Apply.");
            UpdateAiPromptHelp("AI plan ready. Review the preview; Apply Plan runs it.");
        }
    }
}
