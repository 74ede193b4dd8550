/*
 * Defines serializable automation data that drives shape parameters over time, together with the
 * validation of voice requests that create or control it. A clip turns elapsed seconds into a
 * normalized 0–1 position according to its loop mode. It finds the track for a parameter id,
 * samples that track's curve, clamps the sample to the track's range and lets the catalog
 * definition coerce it. Tracks are seeded from catalog definitions, and preset curves are built
 * across an ordered low–high range. Both clips and tracks clone deeply, so edits to a copy leave
 * the source's curves and track list untouched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class ShapeAutomationTrack
{
    public string parameterId = string.Empty;
    public bool enabled = true;
    public bool muted;
    public bool solo;
    public float minValue;
    public float maxValue = 1f;
    public ShapeAutomationUpdatePolicy updatePolicy;
    /// <summary>
    /// Default curve ramps from 0 to 1, matching the fallback CloneCurve uses when a curve is null.
    /// </summary>
    public AnimationCurve curve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    public ShapeAutomationTrack()
    {
    }

    /// <summary>
    /// A null definition leaves the field defaults in place. Otherwise the curve is flat at the
    /// definition's default value, because both ends of the Linear preset receive that value.
    /// </summary>
    public ShapeAutomationTrack(ShapeAutomationParameterDefinition definition)
    {
        if (definition == null)
        {
            return;
        }

        parameterId = definition.id;
        minValue = definition.minValue;
        maxValue = definition.maxValue;
        updatePolicy = definition.updatePolicy;
        curve = CreatePresetCurve(ShapeAutomationCurvePreset.Linear, definition.defaultValue, definition.defaultValue);
    }

    /// <summary>
    /// Input time is clamped to 0–1 before sampling. The sample is clamped to the range with its
    /// ends ordered, so a track whose minValue exceeds maxValue still clamps correctly. Example:
    /// min 5, max 1, curve sample 7 gives 5.
    /// </summary>
    public float Evaluate(float normalizedTime)
    {
        if (curve == null || curve.length == 0)
        {
            return Mathf.Clamp(minValue, minValue, maxValue);
        }

        float t = Mathf.Clamp01(normalizedTime);
        return Mathf.Clamp(curve.Evaluate(t), Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
    }

    /// <summary>
    /// Ids missing from the catalog count as continuous; only Bool, Enum, Integer and Discrete
    /// kinds report true.
    /// </summary>
    public bool IsDiscreteTrack()
    {
        ShapeAutomationParameterDefinition definition;
        if (!ShapeAutomationParameterCatalog.TryGet(parameterId, out definition))
        {
            return false;
        }

        return definition.valueKind == ShapeAutomationValueKind.Bool ||
               definition.valueKind == ShapeAutomationValueKind.Enum ||
               definition.valueKind == ShapeAutomationValueKind.Integer ||
               definition.valueKind == ShapeAutomationValueKind.Discrete;
    }

    /// <summary>
    /// CloneCurve gives the copy its own curve, so key edits on the clone do not reach this track.
    /// </summary>
    public ShapeAutomationTrack Clone()
    {
        ShapeAutomationTrack clone = new ShapeAutomationTrack();
        clone.parameterId = parameterId;
        clone.enabled = enabled;
        clone.muted = muted;
        clone.solo = solo;
        clone.minValue = minValue;
        clone.maxValue = maxValue;
        clone.updatePolicy = updatePolicy;
        clone.curve = CloneCurve(curve);
        return clone;
    }

    /// <summary>
    /// The two bounds are ordered first, so callers may pass them reversed. Example: min 2, max 0
    /// gives low 0, high 2 and mid 1. Every preset spans time 0–1 to match normalized clip time.
    /// </summary>
    public static AnimationCurve CreatePresetCurve(
        ShapeAutomationCurvePreset preset,
        float minValue,
        float maxValue)
    {
        float low = Mathf.Min(minValue, maxValue);
        float high = Mathf.Max(minValue, maxValue);
        float mid = Mathf.Lerp(low, high, 0.5f);
        switch (preset)
        {
            case ShapeAutomationCurvePreset.Constant:
                // Constant sits at the high bound, not the low one.
                return AnimationCurve.Constant(0f, 1f, high);
            case ShapeAutomationCurvePreset.EaseInOut:
                return AnimationCurve.EaseInOut(0f, low, 1f, high);
            case ShapeAutomationCurvePreset.Sine:
                return new AnimationCurve(
                    new Keyframe(0f, mid),
                    new Keyframe(0.25f, high),
                    new Keyframe(0.5f, mid),
                    new Keyframe(0.75f, low),
                    new Keyframe(1f, mid));
            case ShapeAutomationCurvePreset.Pulse:
                return new AnimationCurve(
                    new Keyframe(0f, low),
                    new Keyframe(0.45f, low),
                    new Keyframe(0.5f, high),
                    new Keyframe(0.55f, high),
                    new Keyframe(0.6f, low),
                    new Keyframe(1f, low));
            // The key at 0.999 rises to high and the key at 1 drops back to low, so the reset is
            // almost instant at the end of each cycle.
            case ShapeAutomationCurvePreset.Saw:
                return new AnimationCurve(
                    new Keyframe(0f, low),
                    new Keyframe(0.999f, high),
                    new Keyframe(1f, low));
            case ShapeAutomationCurvePreset.Triangle:
                return new AnimationCurve(
                    new Keyframe(0f, low),
                    new Keyframe(0.5f, high),
                    new Keyframe(1f, low));
            // Keys at 0.499 and 0.5 make the jump from low to high happen in a thousandth of the
            // cycle.
            case ShapeAutomationCurvePreset.Step:
                return new AnimationCurve(
                    new Keyframe(0f, low),
                    new Keyframe(0.499f, low),
                    new Keyframe(0.5f, high),
                    new Keyframe(1f, high));
            case ShapeAutomationCurvePreset.RandomHold:
                return new AnimationCurve(
                    new Keyframe(0f, low),
                    new Keyframe(0.2f, high),
                    new Keyframe(0.4f, mid),
                    new Keyframe(0.65f, low),
                    new Keyframe(0.82f, high),
                    new Keyframe(1f, mid));
            // Linear and any unlisted preset fall through to a straight ramp from low to high.
            default:
                return AnimationCurve.Linear(0f, low, 1f, high);
        }
    }

    /// <summary>
    /// A null source turns into the default 0→1 ramp instead of staying null. Wrap modes are copied
    /// explicitly next to the key array so that looping behaviour outside 0–1 carries over.
    /// </summary>
    private static AnimationCurve CloneCurve(AnimationCurve source)
    {
        if (source == null)
        {
            return AnimationCurve.Linear(0f, 0f, 1f, 1f);
        }

        AnimationCurve copy = new AnimationCurve(source.keys);
        copy.preWrapMode = source.preWrapMode;
        copy.postWrapMode = source.postWrapMode;
        return copy;
    }
}

[Serializable]
public sealed class ShapeAutomationClip
{
    /// <summary>
    /// Marks a clip or command aimed at the current selection rather than a specific runtime
    /// object. Voice validation requires runtime ids to be positive, so they never equal this
    /// value.
    /// </summary>
    public const int SelectedObjectRuntimeId = -1;

    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format, which is 32 hex digits without hyphens;
    /// Clone overwrites it with the source id.
    /// </summary>
    public string clipId = Guid.NewGuid().ToString("N");
    public int objectRuntimeId = SelectedObjectRuntimeId;
    public float durationSeconds = 6f;
    public ShapeAutomationLoopMode loopMode = ShapeAutomationLoopMode.Loop;
    public List<ShapeAutomationTrack> tracks = new List<ShapeAutomationTrack>();

    /// <summary>
    /// Duration is floored at 0.001 to avoid dividing by zero, and negative time counts as 0.
    /// Example with 6 s and time 7: Loop gives Repeat 1 → 0.167, PingPong gives 5 → 0.833, and Hold
    /// gives 1.
    /// </summary>
    public float NormalizeTime(float timeSeconds)
    {
        float duration = Mathf.Max(0.001f, durationSeconds);
        float time = Mathf.Max(0f, timeSeconds);
        switch (loopMode)
        {
            case ShapeAutomationLoopMode.Loop:
                return Mathf.Repeat(time, duration) / duration;
            case ShapeAutomationLoopMode.PingPong:
                return Mathf.PingPong(time, duration) / duration;
            case ShapeAutomationLoopMode.Hold:
                return Mathf.Clamp01(time / duration);
            default:
                // Modes not listed above play once and stay at the end position of 1.
                return time >= duration ? 1f : Mathf.Clamp01(time / duration);
        }
    }

    /// <summary>
    /// The catalog must know the parameter and mark it implemented, otherwise this throws. Existing
    /// tracks are not checked, so a parameter can gain a second track; TryGetTrack only ever
    /// returns the first one.
    /// </summary>
    public ShapeAutomationTrack AddTrack(string parameterId)
    {
        ShapeAutomationParameterDefinition definition;
        if (!ShapeAutomationParameterCatalog.TryGet(parameterId, out definition))
        {
            throw new ArgumentException("Unknown automation parameter: " + parameterId, nameof(parameterId));
        }

        if (!definition.currentlyImplemented)
        {
            throw new ArgumentException("Automation parameter is not implemented: " + parameterId, nameof(parameterId));
        }

        ShapeAutomationTrack track = new ShapeAutomationTrack(definition);
        tracks.Add(track);
        return track;
    }

    /// <summary>
    /// Ids match case-insensitively, and null entries in the list are skipped. A null list simply
    /// yields no match.
    /// </summary>
    public bool TryGetTrack(string parameterId, out ShapeAutomationTrack track)
    {
        if (tracks != null)
        {
            for (int i = 0; i < tracks.Count; i++)
            {
                if (tracks[i] != null &&
                    string.Equals(tracks[i].parameterId, parameterId, StringComparison.OrdinalIgnoreCase))
                {
                    track = tracks[i];
                    return true;
                }
            }
        }

        track = null;
        return false;
    }

    /// <summary>
    /// Returns false with value 0 when no track matches, the track is disabled or muted, or the
    /// catalog no longer lists the parameter as implemented. Otherwise it normalizes the time,
    /// samples the track and passes the result through the definition's Coerce.
    /// </summary>
    public bool TryEvaluate(string parameterId, float timeSeconds, out float value)
    {
        ShapeAutomationTrack track;
        if (!TryGetTrack(parameterId, out track) || track == null || !track.enabled || track.muted)
        {
            value = 0f;
            return false;
        }

        ShapeAutomationParameterDefinition definition;
        if (!ShapeAutomationParameterCatalog.TryGet(parameterId, out definition) || !definition.currentlyImplemented)
        {
            value = 0f;
            return false;
        }

        float normalized = NormalizeTime(timeSeconds);
        value = definition.Coerce(track.Evaluate(normalized));
        return true;
    }

    /// <summary>
    /// The copy keeps the same clipId rather than a new GUID. Null track entries are dropped rather
    /// than copied.
    /// </summary>
    public ShapeAutomationClip Clone()
    {
        ShapeAutomationClip clone = new ShapeAutomationClip();
        clone.clipId = clipId;
        clone.objectRuntimeId = objectRuntimeId;
        clone.durationSeconds = durationSeconds;
        clone.loopMode = loopMode;
        clone.tracks = new List<ShapeAutomationTrack>();
        if (tracks != null)
        {
            for (int i = 0; i < tracks.Count; i++)
            {
                if (tracks[i] != null)
                {
                    clone.tracks.Add(tracks[i].Clone());
                }
            }
        }

        return clone;
    }
}

[Serializable]
public sealed class ShapeAutomationVoiceCommand
{
    /// <summary>
    /// Defaults describe adding a track to the selected object over six looping seconds.
    /// </summary>
    public string action = "add_track";
    public string target = "selected_object";
    public int objectRuntimeId = ShapeAutomationClip.SelectedObjectRuntimeId;
    public string parameterId = string.Empty;
    public float durationSeconds = 6f;
    public ShapeAutomationLoopMode loopMode = ShapeAutomationLoopMode.Loop;
    public ShapeAutomationCurvePreset curvePreset;
    public float minValue;
    public float maxValue = 1f;
    public string transcript = string.Empty;

    /// <summary>
    /// Checks run in order: the action must be known, the target must be valid, and an
    /// object_runtime target needs a positive id. After that, play, pause and stop succeed without
    /// any parameter checks. add_track additionally needs an implemented catalog parameter and a
    /// positive duration. The range, loop mode and preset values are accepted as they are.
    /// </summary>
    public bool TryValidate(out string reason)
    {
        if (string.IsNullOrWhiteSpace(action))
        {
            reason = "Voice automation action is required.";
            return false;
        }

        if (!string.Equals(action, "add_track", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(action, "play", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(action, "pause", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(action, "stop", StringComparison.OrdinalIgnoreCase))
        {
            reason = "Unsupported voice automation action: " + action;
            return false;
        }

        if (!string.Equals(target, "selected_object", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(target, "object_runtime", StringComparison.OrdinalIgnoreCase))
        {
            reason = "Unsupported voice automation target: " + target;
            return false;
        }

        if (string.Equals(target, "object_runtime", StringComparison.OrdinalIgnoreCase) &&
            objectRuntimeId <= 0)
        {
            reason = "Voice automation objectRuntimeId must be positive for object_runtime target.";
            return false;
        }

        // Transport actions skip the parameter and duration checks, so parameterId may be empty
        // for them.
        if (string.Equals(action, "play", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(action, "pause", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(action, "stop", StringComparison.OrdinalIgnoreCase))
        {
            reason = string.Empty;
            return true;
        }

        ShapeAutomationParameterDefinition definition;
        if (!ShapeAutomationParameterCatalog.TryGet(parameterId, out definition))
        {
            reason = "Unknown automation parameter: " + parameterId;
            return false;
        }

        if (!definition.currentlyImplemented)
        {
            reason = definition.displayName + " is reserved for a future renderer and cannot be automated yet.";
            return false;
        }

        if (durationSeconds <= 0f)
        {
            reason = "Automation duration must be greater than zero.";
            return false;
        }

        reason = string.Empty;
        return true;
    }
}
