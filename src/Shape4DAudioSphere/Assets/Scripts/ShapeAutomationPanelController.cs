/*
 * Checks commands that an AI model returns against fixed lists of command types and property
 * names, shows a short preview of a command plan, opens an API-key page picked from the configured
 * endpoint and model, and supplies lenient parsers for the loose text such models produce.
 * ValidateAiCommand normalizes the command type once with NormalizeToken and then sends it down
 * one of four branches: property edits go to AllowedAiProperty, track and curve-key edits go to
 * the automation parameter catalog, shape creation goes to TryResolveShapeType, and a long list of
 * plain actions passes as is. The plan preview reuses the shared stringBuilder field, so it clears
 * that builder before writing. The remaining helpers turn command text into tokens, booleans,
 * floats, ranges and enum values, falling back to typed fields or caller defaults when the text is
 * missing or unrecognized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IEventSystemHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Returns true only for a known command type whose key argument resolves. On false, reason
    /// holds a message for display; on true it is empty. The type is compared after NormalizeToken,
    /// so "Set-Property" and "set property" both become "set_property" and match.
    /// </summary>
    private bool ValidateAiCommand(AiShapeCommand command, out string reason)
    {
        if (command == null)
        {
            reason = "Command is null.";
            return false;
        }

        // A null, empty or whitespace type normalizes to an empty string and is rejected here
        // before any branch runs.
        string type = NormalizeToken(command.type);
        if (string.IsNullOrWhiteSpace(type))
        {
            reason = "Command type is required.";
            return false;
        }

        if (type == "setproperty"
            || type == "set_property"
            || type == "edit"
            || type == "cycleproperty"
            || type == "cycle_property")
        {
            // The property may be either an automation parameter alias or one of the fixed
            // property names in AllowedAiProperty.
            if (AllowedAiProperty(command.property))
            {
                reason = string.Empty;
                return true;
            }

            reason = "Property is not whitelisted: " + command.property;
            return false;
        }

        if (type == "createtrack"
            || type == "create_track"
            || type == "addtrack"
            || type == "add_track"
            || type == "automate"
            || type == "edittrack"
            || type == "edit_track"
            || type == "update_track"
            || type == "updatetrack"
            || type == "deletetrack"
            || type == "delete_track"
            || type == "remove_track"
            || type == "removetrack"
            || type == "setcurvekey"
            || type == "set_curve_key"
            || type == "add_curve_key"
            || type == "addcurvekey"
            || type == "erasecurvekey"
            || type == "erase_curve_key"
            || type == "delete_curve_key"
            || type == "deletecurvekey")
        {
            // Edits and deletions that address an existing track by index need no parameterId.
            // This shortcut applies to exactly eight spellings (edit, delete, set curve key and
            // erase curve key, each with and without underscore), and only when parameterId is
            // blank and trackIndex is zero or more. Every other case in this branch must name a
            // parameter.
            if (string.IsNullOrWhiteSpace(command.parameterId)
                && command.trackIndex >= 0
                && (type == "edittrack" || type == "edit_track" || type == "deletetrack" || type == "delete_track"
                    || type == "setcurvekey" || type == "set_curve_key"
                    || type == "erasecurvekey" || type == "erase_curve_key"))
            {
                reason = string.Empty;
                return true;
            }

            // The id is first mapped from an AI alias to a canonical id and then looked up in the
            // catalog. A failure at either step gives the same message, which quotes the raw id
            // the model sent.
            if (!TryResolveAiAutomationParameterId(command.parameterId, out string parameterId)
                || !ShapeAutomationParameterCatalog.TryGet(parameterId, out ShapeAutomationParameterDefinition parameter))
            {
                reason = "Unknown parameterId: " + command.parameterId;
                return false;
            }

            // A parameter can exist in the catalog but still be switched off; such commands are
            // refused rather than queued.
            if (!parameter.currentlyImplemented)
            {
                reason = parameter.displayName + " is not implemented.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        if (type == "create_shape"
            || type == "createshape"
            || type == "replace_shape"
            || type == "replaceshape")
        {
            // shapeType takes priority; when it is blank, the generic value field is used instead,
            // so a command that carries the shape name only in value still resolves.
            string shapeToken = !string.IsNullOrWhiteSpace(command.shapeType) ? command.shapeType : command.value;
            if (!TryResolveShapeType(shapeToken, out _))
            {
                reason = "Unknown shapeType: " + shapeToken;
                return false;
            }

            reason = string.Empty;
            return true;
        }

        if (type == "setloop"
            || type == "set_loop"
            || type == "play"
            || type == "pause"
            || type == "stop"
            || type == "saveautomation"
            || type == "save_automation"
            || type == "select_shape"
            || type == "selectshape"
            || type == "select"
            || type == "select_next"
            || type == "selectnext"
            || type == "select_previous"
            || type == "selectprevious"
            || type == "select_prev"
            || type == "selectprev"
            || type == "select_all"
            || type == "selectall"
            || type == "clear_extra_selections"
            || type == "clearextraselections"
            || type == "select_current_only"
            || type == "selectcurrentonly"
            || type == "delete_selected"
            || type == "deleteselected"
            || type == "delete"
            || type == "delete_all"
            || type == "deleteall"
            || type == "duplicate_selected"
            || type == "duplicateselected"
            || type == "duplicate"
            || type == "set_clip_duration"
            || type == "setclipduration"
            || type == "stretch_clip"
            || type == "stretchclip"
            || type == "extend_clip"
            || type == "extendclip"
            || type == "crop_clip"
            || type == "cropclip"
            || type == "trim_clip"
            || type == "trimclip"
            || type == "random_automation"
            || type == "randomautomation"
            || type == "generate_random_automation"
            || type == "generaterandomautomation"
            || type == "loadautomation"
            || type == "load_automation"
            || type == "exportautomation"
            || type == "export_automation"
            || type == "importlatestautomation"
            || type == "import_latest_automation"
            || type == "import_automation"
            || type == "importautomation"
            || type == "generatebugreport"
            || type == "generate_bug_report"
            || type == "bug_report"
            || type == "bugreport"
            || type == "openreportfolder"
            || type == "open_report_folder"
            || type == "copyreportpath"
            || type == "copy_report_path"
            || type == "copy_report_folder"
            || type == "copyreportfolder"
            || type == "saveshapepreset"
            || type == "save_shape_preset"
            || type == "save_shape"
            || type == "saveshape"
            || type == "loadshapepreset"
            || type == "load_shape_preset"
            || type == "load_shape"
            || type == "loadshape"
            || type == "replacewithshapepreset"
            || type == "replace_with_shape_preset"
            || type == "replace_shape_preset"
            || type == "replace_shape_with_preset"
            || type == "saveenvironment"
            || type == "save_environment"
            || type == "save_environment_preset"
            || type == "saveenvironmentpreset"
            || type == "loadenvironment"
            || type == "load_environment"
            || type == "load_environment_preset"
            || type == "loadenvironmentpreset"
            || type == "saveambientlayout"
            || type == "save_ambient_layout"
            || type == "restoreambientlayout"
            || type == "restore_ambient_layout"
            || type == "clearambientlayout"
            || type == "clear_ambient_layout"
            || type == "render_video"
            || type == "rendervideo"
            || type == "make_video"
            || type == "makevideo")
        {
            // These types are accepted on their type alone; their arguments are not checked in
            // this method.
            reason = string.Empty;
            return true;
        }

        // The message quotes the type as the model sent it, not the normalized form, so the user
        // sees the exact text that was rejected.
        reason = "Command type is not whitelisted: " + command.type;
        return false;
    }

    /// <summary>
    /// Accepts any name the automation parameter resolver knows, then falls back to a fixed set of
    /// property paths.
    /// </summary>
    private static bool AllowedAiProperty(string property)
    {
        if (TryResolveAiAutomationParameterId(property, out string canonicalPropertyId))
        {
            return true;
        }

        // Spaces, underscores and hyphens are removed and the text is lowercased, but dots are
        // kept. For example "Edge_Thickness" becomes "edgethickness" and matches, and
        // "Vertices.Visible" becomes "vertices.visible".
        string normalized = NormalizePropertyName(property);
        switch (normalized)
        {
            case "vertices.visible":
            case "edges.visible":
            case "faces.visible":
            case "labels.visible":
            case "colorcycle.enabled":
            case "disco.enabled":
            case "autorotate.enabled":
            case "rotation.auto.enabled":
            case "wander.enabled":
            case "rotation.wander.enabled":
            case "smooth.surface":
            case "geometry.smoothsurface":
            case "smooth.shell":
            case "geometry.smoothshell":
            case "spectral.filament":
            case "effects.spectralfilament":
            case "visual.spectralfilament":
            case "neon.grid":
            case "effects.neongrid":
            case "visual.neongrid":
            case "faces.effectmode":
            case "edges.effectmode":
            case "vertices.effectmode":
            case "face.opacity":
            case "faces.alpha":
            case "face.hue":
            case "faces.hue":
            case "edge.hue":
            case "edges.hue":
            case "vertex.hue":
            case "vertices.hue":
            case "vertex.size":
            case "vertices.size":
            case "vertex.traillifetime":
            case "vertices.traillifetime":
            case "scale":
            case "transform.scale":
            case "edgethickness":
            case "edges.thickness":
            case "effectspeed":
            case "effects.speed":
            case "edgeeffectspeed":
            case "edge.effectspeed":
            case "edges.effectspeed":
            case "hidden":
            case "transform.hidden":
            case "locked":
            case "transform.locked":
            case "solo":
            case "selection.solo":
            case "ambient.pinned":
            case "environment.pinned":
            case "ambient.opacity":
            case "ambient.mode":
            case "environment.mode":
            case "rotation.reset":
            case "rotation4d.reset":
            case "rotation.plane":
            case "rotation4d.plane":
            case "wplane":
            case "edgemode":
            case "edges.visibilitymode":
            case "faceramp.addstop":
            case "faces.ramp.addstop":
            case "faceramp.removestop":
            case "faces.ramp.removestop":
            case "faceramp.nextstop":
            case "faces.ramp.nextstop":
            case "faceramp.hue":
            case "faces.ramp.hue":
            case "faceramp.grayscale":
            case "faces.ramp.grayscale":
            case "facepalette.addcolor":
            case "faces.palette.addcolor":
            case "facepalette.removecolor":
            case "faces.palette.removecolor":
            case "facepalette.nextface":
            case "faces.palette.nextface":
            case "facepalette.hue":
            case "faces.palette.hue":
            case "facepalette.grayscale":
            case "faces.palette.grayscale":
            case "meshcontinuity":
            case "geometry.meshcontinuity":
            case "colorcontinuity":
            case "geometry.colorcontinuity":
            case "texture.next":
            case "surface.texture.next":
            case "texture.previous":
            case "surface.texture.previous":
            case "texture.clear":
            case "surface.texture.clear":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Writes the status, the trimmed plan summary and up to three commands as
    /// type[:property][:parameterId], joined by " | ". With five commands, the first three are
    /// shown and " | ..." is appended. The readout is updated with the status even when no preview
    /// text component is assigned.
    /// </summary>
    private void UpdateAiPlanPreview(AiShapeCommandPlan plan, string status)
    {
        if (aiPlanPreviewText != null)
        {
            // stringBuilder is a shared field, so it is cleared first to drop text left by an
            // earlier use.
            stringBuilder.Clear();
            stringBuilder.Append(status);

            if (plan != null && !string.IsNullOrWhiteSpace(plan.summary))
            {
                stringBuilder.Append(' ').Append(plan.summary.Trim());
            }

            if (plan != null && plan.commands != null)
            {
                stringBuilder.Append(" Commands: ");
                int count = Mathf.Min(3, plan.commands.Count);
                for (int i = 0; i < count; i++)
                {
                    if (i > 0)
                    {
                        stringBuilder.Append(" | ");
                    }

                    AiShapeCommand command = plan.commands[i];
                    stringBuilder.Append(command.type);
                    if (!string.IsNullOrWhiteSpace(command.property))
                    {
                        stringBuilder.Append(':').Append(command.property);
                    }
                    if (!string.IsNullOrWhiteSpace(command.parameterId))
                    {
                        stringBuilder.Append(':').Append(command.parameterId);
                    }
                }

                if (plan.commands.Count > count)
                {
                    stringBuilder.Append(" | ...");
                }
            }

            aiPlanPreviewText.text = stringBuilder.ToString();
        }

        UpdateReadout(status);
    }

    /// <summary>
    /// Chooses a provider by searching the lowercased endpoint and model text together. The checks
    /// run in order and the first match wins.
    /// </summary>
    private void OpenAiProviderLinks()
    {
        string endpoint = ResolveAiEndpoint();
        string model = ResolveAiModel();
        string target = (endpoint + " " + model).ToLowerInvariant();

        string url;
        string providerLabel;
        // Anthropic and Claude are tested first, so a routing endpoint with a Claude model name
        // opens the Anthropic page.
        if (target.Contains("anthropic") || target.Contains("claude"))
        {
            url = "https://console.anthropic.com/settings/keys";
            providerLabel = "Claude / Anthropic API keys";
        }
        else if (target.Contains("gemini") || target.Contains("googleapis") || target.Contains("aistudio"))
        {
            url = "https://aistudio.google.com/app/apikey";
            providerLabel = "Gemini API keys";
        }
        else if (target.Contains("x.ai") || target.Contains("grok"))
        {
            url = "https://console.x.ai/";
            providerLabel = "xAI / Grok console";
        }
        else if (target.Contains("openai") && !target.Contains("openrouter"))
        {
            url = "https://platform.openai.com/api-keys";
            providerLabel = "OpenAI API keys";
        }
        else
        {
            url = "https://openrouter.ai/keys";
            providerLabel = "OpenRouter API keys";
        }

        Application.OpenURL(url);
        UpdateReadout("Opened " + providerLabel + ". You can paste that key into the AI key field; OpenRouter can also route to free models through openrouter/free.");
    }

    /// <summary>
    /// Cuts from the first '{' to the last '}' inclusive, which drops prose or code fences around a
    /// JSON reply. For example, "Plan: {\"a\":1} ok" yields "{\"a\":1}". The result is not
    /// validated as JSON. Empty input, or no brace pair in order, returns an empty string.
    /// </summary>
    private static string ExtractJsonObject(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        int start = raw.IndexOf('{');
        int end = raw.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return string.Empty;
        }

        return raw.Substring(start, end - start + 1);
    }

    /// <summary>
    /// Lowercases and turns hyphens and spaces into underscores, so "Create-Shape" becomes
    /// "create_shape". Blank input returns an empty string.
    /// </summary>
    private static string NormalizeToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim().Replace("-", "_").Replace(" ", "_").ToLowerInvariant();
    }

    /// <summary>
    /// Unlike NormalizeToken, this removes separators instead of converting them, while keeping
    /// dots as path separators.
    /// </summary>
    private static string NormalizePropertyName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value
            .Trim()
            .Replace(" ", string.Empty)
            .Replace("_", string.Empty)
            .Replace("-", string.Empty)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Case-insensitive check for whether any non-blank needle occurs in value. A blank value or a
    /// null array gives false, and blank needles are skipped, so they never match.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
    {
        if (string.IsNullOrWhiteSpace(value) || needles == null)
        {
            return false;
        }

        for (int i = 0; i < needles.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(needles[i]) && value.Contains(needles[i], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A blank needle returns false here. Without that check, IndexOf with an empty string would
    /// report a match at index 0.
    /// </summary>
    private static bool ContainsIgnoreCase(string value, string needle)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !string.IsNullOrWhiteSpace(needle) &&
               value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Appends at most maxItems values separated by ", ", then ", ..." if some were left out. With
    /// five values and maxItems 2, the output is "a, b, ...". A negative maxItems counts as zero.
    /// </summary>
    private static void AppendCommaSeparated(StringBuilder builder, IReadOnlyList<string> values, int maxItems)
    {
        if (builder == null || values == null)
        {
            return;
        }

        int count = Mathf.Min(values.Count, Mathf.Max(0, maxItems));
        for (int i = 0; i < count; i++)
        {
            if (i > 0)
            {
                builder.Append(", ");
            }

            builder.Append(values[i]);
        }

        if (values.Count > count)
        {
            builder.Append(", ...");
        }
    }

    /// <summary>
    /// The text in value wins when it is a recognized word or digit. For example, "on" gives true
    /// and "disabled" gives false. When value is blank, the typed boolValue field is used.
    /// Unrecognized text such as "maybe" returns defaultValue.
    /// </summary>
    private static bool ResolveAiBool(AiShapeCommand command, bool defaultValue = false)
    {
        if (command == null)
        {
            return defaultValue;
        }

        string raw = command.value != null ? command.value.Trim().ToLowerInvariant() : string.Empty;
        if (raw == "true" || raw == "on" || raw == "yes" || raw == "enabled" || raw == "enable" || raw == "1")
        {
            return true;
        }

        if (raw == "false" || raw == "off" || raw == "no" || raw == "disabled" || raw == "disable" || raw == "0")
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(raw) ? command.boolValue : defaultValue;
    }

    /// <summary>
    /// Parsable text in value wins. Otherwise the typed floatValue is returned, not defaultValue,
    /// which is used only when the command itself is null.
    /// </summary>
    private static float ResolveAiFloat(AiShapeCommand command, float defaultValue)
    {
        if (command == null)
        {
            return defaultValue;
        }

        if (!string.IsNullOrWhiteSpace(command.value) && TryParseLooseNumber(command.value, out float parsed))
        {
            return parsed;
        }

        return command.floatValue;
    }

    /// <summary>
    /// Reads a range from text after the first "between", for example "between 5 and 2". The
    /// remainder is split on " and ", " to " or "-", and the first two pieces are parsed. The
    /// results are swapped when needed so that minValue is never above maxValue, giving 2 and 5 in
    /// this example. Both outputs are zero whenever the method returns false.
    /// </summary>
    private static bool TryParseBetweenValues(string text, out float minValue, out float maxValue)
    {
        minValue = 0f;
        maxValue = 0f;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        int betweenIndex = text.IndexOf("between", StringComparison.OrdinalIgnoreCase);
        if (betweenIndex < 0)
        {
            return false;
        }

        // Only the text after the keyword is split, so numbers that appear earlier in the sentence
        // are ignored.
        string remaining = text.Substring(betweenIndex + "between".Length);
        string[] parts = remaining.Split(new[] { " and ", " to ", "-" }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return false;
        }

        bool ok0 = TryParseLooseNumber(parts[0], out minValue);
        bool ok1 = TryParseLooseNumber(parts[1], out maxValue);
        if (!ok0 || !ok1)
        {
            return false;
        }

        if (maxValue < minValue)
        {
            float swap = maxValue;
            maxValue = minValue;
            minValue = swap;
        }

        return true;
    }

    private static bool TryParseLooseNumber(string raw, out float value)
    {
        value = 0f;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Strips surrounding whitespace and then the punctuation that often ends a sentence, so
        // "0.5." becomes "0.5".
        string trimmed = raw.Trim().Trim('.', ',', ';', ':');

        int slashIndex = trimmed.IndexOf('/');
        // A slash with text on both sides is read as a fraction. For example, "1/4" gives 0.25. A
        // denominator within 0.000001 of zero skips the division and falls through to the plain
        // parse below, which then fails for text such as "1/0".
        if (slashIndex > 0 && slashIndex < trimmed.Length - 1)
        {
            string numeratorText = trimmed.Substring(0, slashIndex).Trim();
            string denominatorText = trimmed.Substring(slashIndex + 1).Trim();
            if (float.TryParse(numeratorText, NumberStyles.Float, CultureInfo.InvariantCulture, out float numerator) &&
                float.TryParse(denominatorText, NumberStyles.Float, CultureInfo.InvariantCulture, out float denominator) &&
                Mathf.Abs(denominator) > 0.000001f)
            {
                value = numerator / denominator;
                return true;
            }
        }

        // Parsing uses the invariant culture, so a decimal point is required. "1,5" does not parse
        // as one and a half.
        return float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Matches an enum member name without regard to case. Enum.TryParse also accepts numeric text.
    /// Null or unmatched input returns the fallback.
    /// </summary>
    private static ShapeAutomationCurvePreset ResolveCurvePreset(string value, ShapeAutomationCurvePreset fallback)
    {
        if (Enum.TryParse(value, true, out ShapeAutomationCurvePreset preset))
        {
            return preset;
        }

        return fallback;
    }

    /// <summary>
    /// Uses the same rule for loop modes: a case-insensitive name or numeric text, and otherwise
    /// the fallback.
    /// </summary>
    private static ShapeAutomationLoopMode ResolveLoopMode(string value, ShapeAutomationLoopMode fallback)
    {
        if (Enum.TryParse(value, true, out ShapeAutomationLoopMode mode))
        {
            return mode;
        }

        return fallback;
    }
}
