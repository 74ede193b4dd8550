/*
 * Turns a typed or spoken request into a plan of edit commands, either by asking a
 * chat-completions service or by a local keyword planner. On the remote path, the endpoint and
 * model come from input fields backed by PlayerPrefs. BuildAiSystemPrompt describes the command
 * vocabulary using live enum and catalog names, and BuildAiUserPrompt adds the current target and
 * clip. A reply then passes through TryExtractAiMessageContent, TryParseAiCommandPlan and
 * TryValidateAiPlan in that order. The local path, TryBuildLocalAiPlan, cuts the prompt into
 * clauses and lets BuildLocalAiCommand map each one through an ordered chain of keyword rules,
 * while UpdateAiCommandButtons keeps Generate and Apply in step with aiRequestInFlight and
 * pendingAiPlan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Fallback endpoint, used when the endpoint field is missing or blank, and the value stored
    /// when nothing else was saved.
    /// </summary>
    private const string DefaultAiEndpoint = "https://openrouter.ai/api/v1/chat/completions";
    private const string DefaultAiModel = "openrouter/free";
    /// <summary>
    /// PlayerPrefs keys under which the endpoint and model text survive between sessions.
    /// </summary>
    private const string AiEndpointPrefKey = "ShapeAutomation.AiEndpoint";
    private const string AiModelPrefKey = "ShapeAutomation.AiModel";
    /// <summary>
    /// A plan longer than this is rejected whole by TryValidateAiPlan rather than cut short; for
    /// example 25 commands fail with a message naming 25 and 24.
    /// </summary>
    private const int MaxAiPlanCommands = 24;

    /// <summary>
    /// Fills the provider fields from PlayerPrefs, falling back to the defaults when nothing was
    /// stored; a missing field is simply skipped.
    /// </summary>
    private void LoadAiSettings()
    {
        if (aiEndpointInput != null)
        {
            // SetTextWithoutNotify keeps the field's change listeners from firing while the stored
            // value is loaded.
            aiEndpointInput.SetTextWithoutNotify(PlayerPrefs.GetString(AiEndpointPrefKey, DefaultAiEndpoint));
        }

        if (aiModelInput != null)
        {
            aiModelInput.SetTextWithoutNotify(PlayerPrefs.GetString(AiModelPrefKey, DefaultAiModel));
        }
    }

    private void SaveAiSettings()
    {
        // The resolved values are stored, so a blank field saves the default rather than an empty
        // string.
        PlayerPrefs.SetString(AiEndpointPrefKey, ResolveAiEndpoint());
        PlayerPrefs.SetString(AiModelPrefKey, ResolveAiModel());
        // Writes the preferences to disk now rather than waiting for the application to quit.
        PlayerPrefs.Save();
    }

    private string ResolveAiEndpoint()
    {
        // Whitespace-only text counts as empty, and the value used is trimmed, so stray spaces
        // never reach the request.
        return aiEndpointInput != null && !string.IsNullOrWhiteSpace(aiEndpointInput.text) ? aiEndpointInput.text.Trim() : DefaultAiEndpoint;
    }

    private string ResolveAiModel()
    {
        return aiModelInput != null && !string.IsNullOrWhiteSpace(aiModelInput.text) ? aiModelInput.text.Trim() : DefaultAiModel;
    }

    // Accepts a full chat-completions URL, an API base ending in /v1, or a bare server address.
    private static string NormalizeChatCompletionsEndpoint(string endpoint)
    {
        // Trailing slashes are removed first, so a server address written with or without a final
        // slash normalizes alike; null becomes an empty string.
        string trimmed = (endpoint ?? string.Empty).Trim().TrimEnd('/');
        // The suffix test ignores case, and a full chat-completions URL is returned as it is apart
        // from the trimming.
        if (trimmed.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        Uri uri;
        // Only an absolute URI whose path is empty or "/" counts as a bare server and gets
        // "/v1/chat/completions"; a base whose path ends in /v1 gets only "/chat/completions".
        // Anything that is not an absolute URI, including an empty string, also just gets
        // "/chat/completions" appended.
        bool bareServer = Uri.TryCreate(trimmed, UriKind.Absolute, out uri) && uri.AbsolutePath.Trim('/').Length == 0;
        return trimmed + (bareServer ? "/v1/chat/completions" : "/chat/completions");
    }

    private void UpdateAiCommandButtons()
    {
        // Generate stays disabled for as long as aiRequestInFlight is set.
        SetButtonInteractable(aiGeneratePlanButton, !aiRequestInFlight);
        // Apply needs an idle panel and a pending plan with at least one command; a null plan, a
        // null list or an empty list all disable it.
        SetButtonInteractable(aiApplyPlanButton, !aiRequestInFlight && pendingAiPlan != null && pendingAiPlan.commands != null && pendingAiPlan.commands.Count > 0);
    }

    private string BuildAiSystemPrompt()
    {
        // The capacity is only a starting size; the builder grows past it when the catalog is
        // long.
        StringBuilder builder = new StringBuilder(4096);
        // The reply shape asked for here carries the summary and commands fields that
        // TryParseAiCommandPlan reads into AiShapeCommandPlan with JsonUtility.
        builder.Append("You turn requests into edit plans for a 4D shape explorer. Answer with one JSON object and nothing else: ");
        builder.Append("{\"summary\":\"short description\",\"commands\":[{\"type\":\"...\"}]}. ");
        builder.Append("Command fields, all optional except type; value is always a string: type, shapeType, property, value, parameterId, minValue, maxValue, durationSeconds, startSeconds, timeSeconds, normalizedTime, keyValue, boolValue, floatValue, count, loopMode (Once, Loop, PingPong, Hold), curvePreset (");
        // Curve preset names are read from the enum at call time, so the prompt lists exactly the
        // presets the build defines.
        AppendCommaSeparated(builder, Enum.GetNames(typeof(ShapeAutomationCurvePreset)), 16);
        builder.Append("), trackIndex, objectRuntimeId, selectionMode, presetName, groupName, subgroupName. ");
        builder.Append("Command types: create_shape, replace_shape, select_shape, select_next, select_previous, select_all, clear_extra_selections, delete_selected, delete_all, duplicate_selected, set_property, cycle_property, create_track, edit_track, delete_track, set_curve_key, erase_curve_key, set_clip_duration, extend_clip, crop_clip, random_automation, set_loop, play, pause, stop, save_automation, load_automation, export_automation, import_latest_automation, save_shape_preset, load_shape_preset, replace_with_shape_preset, save_environment, load_environment, save_ambient_layout, restore_ambient_layout, clear_ambient_layout, generate_bug_report. ");
        builder.Append("set_property properties: vertices.visible, edges.visible, faces.visible, labels.visible, faces.effectMode, edges.effectMode, vertices.effectMode, faces.alpha, faces.hue, edges.hue, vertices.hue, vertices.size, transform.scale, edges.thickness, effects.speed, rotation.auto.enabled, rotation.wander.enabled, rotation.plane, rotation.reset, colorcycle.enabled, smooth.surface, or an automation parameter id. ");
        builder.Append("Automation parameter ids for the selected object: ");
        // Parameter ids come from the catalog for the current context, so a prompt built on one
        // call reflects the object selected at that moment.
        List<ShapeAutomationParameterDefinition> definitions = ResolveParameterCatalogForCurrentContext();
        List<string> ids = new List<string>(definitions.Count);
        for (int i = 0; i < definitions.Count; i++)
        {
            ids.Add(definitions[i].id);
        }

        AppendCommaSeparated(builder, ids, 90);
        builder.Append(". Shape types: ");
        // Shape type names also come straight from the enum; they are the same names
        // TryFindLocalAiShape matches on the local path.
        AppendCommaSeparated(builder, Enum.GetNames(typeof(Shape4D.Shape4DType)), 80);
        builder.Append('.');
        return builder.ToString();
    }

    // The request and the automation target; the instructions stay in the system message.
    private string BuildAiUserPrompt(string userPrompt)
    {
        // With no clip or no tracks the count is 0, and the loop mode falls back to Loop when
        // there is no clip, as UpdateLoopModeButtons also does.
        int trackCount = HasTracks() ? currentClip.tracks.Count : 0;
        // A null prompt becomes empty. The context follows on its own line, and the suffix reads
        // "track" only for exactly one, "tracks" for 0, 2 or more.
        return (userPrompt ?? string.Empty).Trim() +
               "\nContext: " + FormatAutomationObjectLabel(ResolveAutomationEditTargetRuntimeId()) +
               "; clip " + FormatSeconds(ResolveCurrentDurationSeconds()) + " " + FormatLoopMode(currentClip != null ? currentClip.loopMode : ShapeAutomationLoopMode.Loop) +
               ", " + trackCount + " track" + (trackCount == 1 ? string.Empty : "s");
    }

    /// <summary>
    /// Unpacks the assistant text from a chat-completions reply; on any failure content stays empty
    /// and error holds a readable message.
    /// </summary>
    private static bool TryExtractAiMessageContent(string responseText, out string content, out string error)
    {
        content = string.Empty;
        AiChatCompletionResponse response;
        try
        {
            // JsonUtility throws on malformed JSON, and the catch turns that into a false return
            // instead of an exception for the caller.
            response = JsonUtility.FromJson<AiChatCompletionResponse>(responseText);
        }
        catch (Exception exception)
        {
            error = "AI response was not JSON: " + exception.Message;
            return false;
        }

        // The provider error object is checked before the choices, so a reply that carries an
        // error message reports that message rather than the generic no-content error.
        if (response != null && response.error != null && !string.IsNullOrWhiteSpace(response.error.message))
        {
            error = "AI provider error: " + response.error.message;
            return false;
        }

        // Only the first choice is used; a missing choice, message or a blank content anywhere
        // along that chain is one and the same failure.
        if (response == null || response.choices == null || response.choices.Length == 0 ||
            response.choices[0] == null || response.choices[0].message == null ||
            string.IsNullOrWhiteSpace(response.choices[0].message.content))
        {
            error = "AI response had no message content.";
            return false;
        }

        content = response.choices[0].message.content;
        error = string.Empty;
        return true;
    }

    // The model's reply may wrap the plan in prose or a code fence; the outermost JSON object is the plan.
    private static bool TryParseAiCommandPlan(string content, out AiShapeCommandPlan plan, out string reason)
    {
        plan = null;
        // No JSON object in the reply, whether null or empty is returned, ends the parse here.
        string json = ExtractJsonObject(content);
        if (string.IsNullOrEmpty(json))
        {
            reason = "the reply holds no JSON object.";
            return false;
        }

        try
        {
            // Text that only looks like an object can still be malformed; JsonUtility then throws
            // and the catch below reports it.
            plan = JsonUtility.FromJson<AiShapeCommandPlan>(json);
        }
        catch (Exception exception)
        {
            reason = "the reply's JSON could not be read: " + exception.Message;
            return false;
        }

        // A valid object without a commands array leaves commands null; plan is reset so that a
        // false return never hands back a partial plan.
        if (plan == null || plan.commands == null)
        {
            plan = null;
            reason = "the reply has no commands list.";
            return false;
        }

        // Null entries and entries without a type are dropped before counting, so a reply listing
        // only blank commands is rejected. Example: three entries, one typed "play" and two blank,
        // leave a one-command plan.
        plan.commands.RemoveAll(command => command == null || string.IsNullOrWhiteSpace(command.type));
        if (plan.commands.Count == 0)
        {
            plan = null;
            reason = "the plan has no commands.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Checks the whole plan before anything runs: the size cap first, then each command in order
    /// through ValidateAiCommand, stopping at the first failure.
    /// </summary>
    private bool TryValidateAiPlan(AiShapeCommandPlan plan, out string reason)
    {
        if (plan == null || plan.commands == null || plan.commands.Count == 0)
        {
            reason = "AI plan has no commands.";
            return false;
        }

        if (plan.commands.Count > MaxAiPlanCommands)
        {
            reason = "AI plan has " + plan.commands.Count + " commands; at most " + MaxAiPlanCommands + " run at once.";
            return false;
        }

        for (int i = 0; i < plan.commands.Count; i++)
        {
            string commandReason;
            if (!ValidateAiCommand(plan.commands[i], out commandReason))
            {
                // The reported position is 1-based, so a failure at index 2 reads "Command 3: "
                // followed by that command's reason.
                reason = "Command " + (i + 1) + ": " + commandReason;
                return false;
            }
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// The planner without a key: each clause of the prompt (split at commas, full stops, "and", "then")
    /// becomes at most one command, chosen from the words in it.
    /// </summary>
    private bool TryBuildLocalAiPlan(string prompt, out AiShapeCommandPlan plan, out string reason)
    {
        // The plan object is built even when nothing matches; on failure it is replaced by null.
        plan = new AiShapeCommandPlan();
        // Full stops split only before whitespace or the end, so "0.5" stays whole, and
        // "and"/"then" split only as whole words not followed by a number, so "between 0 and 10"
        // stays one clause. Example: "spin, then show edges" gives "spin", " " and " show edges",
        // and the blank middle piece yields no command.
        string[] clauses = Regex.Split(prompt ?? string.Empty, @"[,;\n]|\.(?=\s|$)|\b(?:and|then)\b(?!\s*[-+]?\d)", RegexOptions.IgnoreCase);
        for (int i = 0; i < clauses.Length; i++)
        {
            // Each clause yields at most one command; null results are skipped, so clauses no rule
            // understands are ignored instead of failing the plan.
            AiShapeCommand command = BuildLocalAiCommand(clauses[i].Trim());
            if (command != null)
            {
                plan.commands.Add(command);
            }
        }

        if (plan.commands.Count == 0)
        {
            plan = null;
            reason = "No local plan matched \"" + TrimForReadout(prompt) + "\".";
            return false;
        }

        // The summary doubles as the success reason, for example "Local plan: 2 commands read from
        // the prompt."
        plan.summary = "Local plan: " + plan.commands.Count + " command" + (plan.commands.Count == 1 ? string.Empty : "s") + " read from the prompt.";
        reason = plan.summary;
        return true;
    }

    /// <summary>
    /// Maps one clause to one command. The rules run in a fixed order and the first that matches
    /// wins, so the order is the precedence: "save spinning automation as Demo" hits the save rule
    /// before the motion rule and yields save_automation with presetName "Demo". Returns null when
    /// no rule matches.
    /// </summary>
    private AiShapeCommand BuildLocalAiCommand(string original)
    {
        // Matching runs on the lowercase clause; the original is kept only so a preset name keeps
        // its case.
        string clause = original.ToLowerInvariant();
        if (clause.Length == 0)
        {
            return null;
        }

        // Words are runs of letters and digits, so "edges.hue" becomes "edges" and "hue"; empty
        // pieces at the ends never equal an option.
        string[] words = Regex.Split(clause, @"[^a-z0-9]+");
        Shape4D.Shape4DType shape;
        bool hasShape = TryFindLocalAiShape(clause, out shape);
        string parameterId = FindLocalAiParameterId(clause);
        // number is the first number anywhere in the clause, sign and decimals included; it feeds
        // the alpha rule and direct parameter values.
        Match number = Regex.Match(clause, @"[-+]?\d+(?:\.\d+)?");
        // A duration needs a unit: "5s", "2.5 sec" and "10 seconds" count, a bare "5" does not,
        // and durationSeconds then stays 0.
        Match seconds = Regex.Match(clause, @"(\d+(?:\.\d+)?)\s*(?:s|sec|secs|second|seconds)\b");
        // The regex admits only digits and one decimal point, and the invariant culture reads
        // "2.5" the same whatever the machine's decimal separator.
        float durationSeconds = seconds.Success ? float.Parse(seconds.Groups[1].Value, CultureInfo.InvariantCulture) : 0f;
        // A name is the text after as, named, called or preset up to the end of the clause, with a
        // surrounding quote dropped on each side; "save automation as Demo" gives "Demo", and
        // without such a word the name is empty.
        Match name = Regex.Match(original, @"\b(?:as|named|called|preset)\s+[""']?(?<name>[^""']+?)[""']?\s*$", RegexOptions.IgnoreCase);
        string presetName = name.Success ? name.Groups["name"].Value.Trim() : string.Empty;
        // negated flips later on/off and visibility values; "dont" matches only when typed without
        // an apostrophe, since "don't" splits into "don" and "t".
        bool negated = HasAnyWord(words, "stop", "no", "off", "disable", "without", "hide", "dont");
        bool motion = HasAnyWord(words, "spin", "spinning", "rotate", "rotating", "rotation", "autorotate", "wander", "wandering");
        bool automationWord = HasAnyWord(words, "automation", "animation", "timeline");
        // loopMode stays null when the clause names no loop mode, so the later "??" steps keep the
        // command's own default.
        string loopMode = ReadLocalAiLoopMode(clause);

        // Bug reports are tested first, so a clause mentioning one never becomes any other
        // command.
        if (ContainsAny(clause, "bug report", "bugreport"))
        {
            return LocalAiCommand("generate_bug_report", null, null);
        }

        if (HasAnyWord(words, "random", "randomize", "randomise", "surprise"))
        {
            AiShapeCommand random = LocalAiCommand("random_automation", null, null);
            random.durationSeconds = durationSeconds;
            // Without a number carrying a unit the duration is 0, and the loop mode replaces the
            // default only when one was named.
            random.loopMode = loopMode ?? random.loopMode;
            return random;
        }

        if (HasAnyWord(words, "export", "import"))
        {
            // When both words appear, export wins.
            return LocalAiCommand(HasAnyWord(words, "export") ? "export_automation" : "import_latest_automation", null, null);
        }

        if (HasAnyWord(words, "save", "store", "remember"))
        {
            // The save target is chosen in this order: environment, then layout, then an
            // automation word, otherwise a shape preset.
            AiShapeCommand save = LocalAiCommand(HasAnyWord(words, "environment") ? "save_environment" : HasAnyWord(words, "layout") ? "save_ambient_layout" : automationWord ? "save_automation" : "save_shape_preset", null, null);
            save.presetName = presetName;
            return save;
        }

        // Load words are ignored when a shape name is present, so "load tesseract" falls through
        // to create_shape, where "load" is one of the create verbs.
        if (HasAnyWord(words, "load", "restore", "recall") && !hasShape)
        {
            AiShapeCommand load = LocalAiCommand(HasAnyWord(words, "environment") ? "load_environment" : HasAnyWord(words, "layout") ? "restore_ambient_layout" : automationWord ? "load_automation" : "load_shape_preset", null, null);
            load.presetName = presetName;
            return load;
        }

        // Replace verbs are tested before create verbs, so "change to tesseract" swaps the
        // selected shape instead of adding one.
        if (hasShape && HasAnyWord(words, "replace", "swap", "switch", "turn", "change"))
        {
            return LocalAiCommand("replace_shape", null, null, shape.ToString());
        }

        if (hasShape && HasAnyWord(words, "create", "add", "new", "spawn", "load", "make", "show", "insert", "build", "open"))
        {
            return LocalAiCommand("create_shape", null, null, shape.ToString());
        }

        if (HasAnyWord(words, "delete", "remove", "erase"))
        {
            if (HasAnyWord(words, "track", "key", "keyframe", "dot"))
            {
                AiShapeCommand erase = LocalAiCommand(HasAnyWord(words, "track") ? "delete_track" : "erase_curve_key", null, null);
                erase.parameterId = parameterId;
                // A selection of -1 becomes track 0, and a clause without seconds gives time 0.
                erase.trackIndex = Mathf.Max(0, selectedTrackIndex);
                erase.timeSeconds = durationSeconds;
                return erase;
            }

            // delete_all needs "all" or "everything"; otherwise only the selection is deleted.
            return LocalAiCommand(HasAnyWord(words, "all", "everything") ? "delete_all" : "delete_selected", null, null);
        }

        if (HasAnyWord(words, "duplicate", "clone", "copy"))
        {
            return LocalAiCommand("duplicate_selected", null, null);
        }

        if (HasAnyWord(words, "select"))
        {
            // Checked in this order: next; previous, prev or last; all or everything; only;
            // otherwise a plain select_shape.
            return LocalAiCommand(HasAnyWord(words, "next") ? "select_next" : HasAnyWord(words, "previous", "prev", "last") ? "select_previous" : HasAnyWord(words, "all", "everything") ? "select_all" : HasAnyWord(words, "only") ? "clear_extra_selections" : "select_shape", null, null);
        }

        if (HasAnyWord(words, "pause"))
        {
            return LocalAiCommand("pause", null, null);
        }

        // Skipped when a motion word is present, so "stop spinning" reaches the motion rule and
        // sets rotation.auto.enabled to "false" instead of stopping playback.
        if (!motion && HasAnyWord(words, "play", "start", "resume", "stop"))
        {
            return LocalAiCommand(HasAnyWord(words, "stop") ? "stop" : "play", null, null);
        }

        // A track needs a matched parameter plus a track verb, an automation word or a named loop
        // mode; a parameter name with "ping pong" therefore creates a PingPong track.
        if (parameterId.Length > 0 && (HasAnyWord(words, "track", "automate", "animate", "animated", "keyframes") || automationWord || loopMode != null))
        {
            AiShapeCommand track = LocalAiCommand("create_track", null, null);
            track.parameterId = parameterId;
            float minValue;
            float maxValue;
            Match between = Regex.Match(clause, @"between\s+[-+]?\d+(?:\.\d+)?\s*(?:and|to)\s*[-+]?\d+(?:\.\d+)?");
            // Only a "between A and B" or "between A to B" phrase sets the range; otherwise min
            // and max keep the command's defaults.
            if (between.Success && TryParseBetweenValues(between.Value, out minValue, out maxValue))
            {
                track.minValue = minValue;
                track.maxValue = maxValue;
            }

            track.durationSeconds = durationSeconds;
            track.loopMode = loopMode ?? track.loopMode;
            // A written preset name wins over synonyms; null keeps the command's default curve.
            track.curvePreset = ReadLocalAiCurvePreset(words) ?? track.curvePreset;
            return track;
        }

        if (motion)
        {
            // "reset" together with any motion word resets rotation, whatever negation the clause
            // holds.
            if (HasAnyWord(words, "reset"))
            {
                return LocalAiCommand("set_property", "rotation.reset", "true");
            }

            // Wander words choose the wander toggle and other motion words auto-rotation; a
            // negating word sets "false".
            return LocalAiCommand("set_property", HasAnyWord(words, "wander", "wandering") ? "rotation.wander.enabled" : "rotation.auto.enabled", negated ? "false" : "true");
        }

        // A loop mode with no parameter to attach it to sets the clip's loop mode.
        if (loopMode != null)
        {
            AiShapeCommand loop = LocalAiCommand("set_loop", null, null);
            loop.loopMode = loopMode;
            return loop;
        }

        // A duration change needs a positive number with a unit and a clip word, so "8 seconds"
        // alone does not change the clip.
        if (durationSeconds > 0f && HasAnyWord(words, "clip", "duration", "long", "length", "last", "lasts", "timeline"))
        {
            AiShapeCommand duration = LocalAiCommand("set_clip_duration", null, null);
            duration.durationSeconds = durationSeconds;
            return duration;
        }

        // part is the first group named, checked in the order vertices, edges, faces, labels; null
        // when none is named.
        string part = HasAnyWord(words, "vertex", "vertices", "points") ? "vertices" : HasAnyWord(words, "edge", "edges", "lines") ? "edges" : HasAnyWord(words, "face", "faces") ? "faces" : HasAnyWord(words, "label", "labels") ? "labels" : null;
        if (part != null && HasAnyWord(words, "hide", "hidden", "show", "visible", "invisible", "display"))
        {
            // Visibility is "false" when a negating word such as hide or off appears or the clause
            // says hidden or invisible; "show edges" gives edges.visible "true".
            return LocalAiCommand("set_property", part + ".visible", negated || HasAnyWord(words, "hidden", "invisible") ? "false" : "true");
        }

        // Each word is tried as an effect name for the part, with faces used when no part or
        // labels is named. Words under three characters and numbers are skipped, and a word
        // resolving to Off does not count.
        for (int i = 0; i < words.Length; i++)
        {
            float unused;
            if (words[i].Length < 3 || TryParseLooseNumber(words[i], out unused))
            {
                continue;
            }

            EdgeColorEffectMode edgeEffect;
            VertexEffectMode vertexEffect;
            FaceColorEffectMode faceEffect;
            if (part == "edges" ? TryResolveEdgeEffect(words[i], 0f, out edgeEffect) && edgeEffect != EdgeColorEffectMode.Off
                : part == "vertices" ? TryResolveVertexEffect(words[i], 0f, out vertexEffect) && vertexEffect != VertexEffectMode.Off
                : TryResolveFaceEffect(words[i], 0f, out faceEffect) && faceEffect != FaceColorEffectMode.Off)
            {
                // The raw word, not the resolved enum name, is sent as the value, under the part's
                // effectMode property.
                return LocalAiCommand("set_property", (part == "edges" || part == "vertices" ? part : "faces") + ".effectMode", words[i]);
            }
        }

        if (HasAnyWord(words, "opacity", "alpha", "transparent", "translucent", "opaque"))
        {
            // The value is the first number in the clause, else "1" for opaque, else "0.35";
            // "alpha 0.5" gives "0.5".
            return LocalAiCommand("set_property", "faces.alpha", number.Success ? number.Value : HasAnyWord(words, "opaque") ? "1" : "0.35");
        }

        if (ContainsAny(clause, "color cycle", "colour cycle", "disco", "psychedelic"))
        {
            return LocalAiCommand("set_property", "colorcycle.enabled", negated ? "false" : "true");
        }

        if (ContainsAny(clause, "smooth surface", "smooth shell"))
        {
            // "smooth shell" sets smooth.shell and "smooth surface" sets smooth.surface, both to
            // "true".
            return LocalAiCommand("set_property", ContainsAny(clause, "shell") ? "smooth.shell" : "smooth.surface", "true");
        }

        // Last rule: a named parameter with any number sets that parameter to the number's text.
        if (parameterId.Length > 0 && number.Success)
        {
            return LocalAiCommand("set_property", parameterId, number.Value);
        }

        // null tells TryBuildLocalAiPlan to drop this clause.
        return null;
    }

    /// <summary>
    /// Null strings become empty so later checks never meet null in these fields; every other field
    /// keeps AiShapeCommand's own default.
    /// </summary>
    private static AiShapeCommand LocalAiCommand(string type, string property, string value, string shapeType = null)
    {
        AiShapeCommand command = new AiShapeCommand();
        command.type = type;
        command.property = property ?? string.Empty;
        command.value = value ?? string.Empty;
        command.shapeType = shapeType ?? string.Empty;
        return command;
    }

    /// <summary>
    /// Comparison is exact and case-sensitive; callers pass words from a clause that is already
    /// lowercase.
    /// </summary>
    private static bool HasAnyWord(string[] words, params string[] options)
    {
        for (int i = 0; i < words.Length; i++)
        {
            if (Array.IndexOf(options, words[i]) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    // The longest shape type name written in the clause, spaces and punctuation ignored.
    private static bool TryFindLocalAiShape(string clause, out Shape4D.Shape4DType shape)
    {
        // Spaces and punctuation are removed before the search, so a name written as separate
        // words still matches its enum name.
        string compact = Regex.Replace(clause, "[^a-z0-9]", string.Empty);
        string best = null;
        foreach (string option in Enum.GetNames(typeof(Shape4D.Shape4DType)))
        {
            // Only a strictly longer name replaces the current best, so a shorter name contained
            // in a longer one loses, and among equal lengths the first in enum order stays.
            if ((best == null || option.Length > best.Length) && compact.Contains(option.ToLowerInvariant()))
            {
                best = option;
            }
        }

        // When nothing matched, shape is set to Tesseract but the method returns false, and the
        // callers shown act on shape only after a true return.
        shape = best != null ? (Shape4D.Shape4DType)Enum.Parse(typeof(Shape4D.Shape4DType), best) : Shape4D.Shape4DType.Tesseract;
        return best != null;
    }

    // The implemented parameter whose id or display name appears in the clause as whole words; the longest wins.
    private static string FindLocalAiParameterId(string clause)
    {
        // Dots are kept and the clause is padded with spaces, so a dotted id matches only as a
        // whole token, never inside a longer word.
        string padded = " " + Regex.Replace(clause, @"[^a-z0-9\.]+", " ") + " ";
        string bestId = string.Empty;
        int bestLength = 0;
        IReadOnlyList<ShapeAutomationParameterDefinition> definitions = ShapeAutomationParameterCatalog.All;
        for (int i = 0; i < definitions.Count; i++)
        {
            ShapeAutomationParameterDefinition definition = definitions[i];
            // Parameters not marked as implemented are never offered.
            if (definition == null || !definition.currentlyImplemented)
            {
                continue;
            }

            string id = definition.id.ToLowerInvariant();
            string label = Regex.Replace(definition.displayName.ToLowerInvariant(), @"[^a-z0-9\.]+", " ").Trim();
            // The id is tried before the display name, and the matched length decides which
            // parameter wins across the whole catalog.
            int length = padded.Contains(" " + id + " ") ? id.Length : padded.Contains(" " + label + " ") ? label.Length : 0;
            // Strictly longer wins, so on a tie the earlier catalog entry stays; an empty result
            // means no match, which callers test through Length.
            if (length > bestLength)
            {
                bestLength = length;
                bestId = definition.id;
            }
        }

        return bestId;
    }

    private static string ReadLocalAiLoopMode(string clause)
    {
        // Ping-pong is tested on the whole clause first because its spellings contain a space or
        // hyphen that the word split would break apart.
        if (ContainsAny(clause, "ping pong", "ping-pong", "pingpong", "bounce"))
        {
            return ShapeAutomationLoopMode.PingPong.ToString();
        }

        string[] words = Regex.Split(clause, @"[^a-z0-9]+");
        // Order matters: "loop once" gives Once because once is tested before loop, and hold beats
        // both.
        return HasAnyWord(words, "hold", "holds", "freeze") ? ShapeAutomationLoopMode.Hold.ToString()
            : HasAnyWord(words, "once") ? ShapeAutomationLoopMode.Once.ToString()
            : HasAnyWord(words, "loop", "loops", "looping", "looped", "repeat", "repeating") ? ShapeAutomationLoopMode.Loop.ToString()
            : null;
    }

    private static string ReadLocalAiCurvePreset(string[] words)
    {
        ShapeAutomationCurvePreset preset;
        for (int i = 0; i < words.Length; i++)
        {
            // The digit guard stops numeric words such as "2" from parsing, since Enum.TryParse
            // also accepts numbers; words of two letters or fewer are skipped, and names match
            // without regard to case.
            if (words[i].Length > 2 && !char.IsDigit(words[i][0]) && Enum.TryParse(words[i], true, out preset))
            {
                return preset.ToString();
            }
        }

        // Synonyms are consulted only when no preset name was written; null means the clause asked
        // for no curve.
        return HasAnyWord(words, "wave", "wavy", "oscillate") ? ShapeAutomationCurvePreset.Sine.ToString()
            : HasAnyWord(words, "sawtooth") ? ShapeAutomationCurvePreset.Saw.ToString()
            : HasAnyWord(words, "ease", "eased", "smooth") ? ShapeAutomationCurvePreset.EaseInOut.ToString()
            : HasAnyWord(words, "ramp", "fade") ? ShapeAutomationCurvePreset.Linear.ToString()
            : null;
    }
}
