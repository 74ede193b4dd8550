/*
 * Immutable value carriers for automation playback: ShapeAutomationFrameValue pairs a clip, track
 * and parameter definition with a sampled time and value, and ShapeAutomationApplyResult wraps one
 * such frame value with whether it was applied and a text reason.
 */
using System;
using UnityEngine;

[Serializable]
public readonly struct ShapeAutomationFrameValue
{
    public readonly ShapeAutomationClip clip;
    public readonly ShapeAutomationTrack track;
    public readonly ShapeAutomationParameterDefinition definition;
    public readonly float timeSeconds;
    public readonly float value;

    public ShapeAutomationFrameValue(
        ShapeAutomationClip clip,
        ShapeAutomationTrack track,
        ShapeAutomationParameterDefinition definition,
        float timeSeconds,
        float value)
    {
        this.clip = clip;
        this.track = track;
        this.definition = definition;
        this.timeSeconds = timeSeconds;
        this.value = value;
    }
}

[Serializable]
public readonly struct ShapeAutomationApplyResult
{
    public readonly ShapeAutomationFrameValue frameValue;
    public readonly bool applied;
    public readonly string reason;

    public ShapeAutomationApplyResult(ShapeAutomationFrameValue frameValue, bool applied, string reason)
    {
        this.frameValue = frameValue;
        this.applied = applied;
        // A null reason is stored as an empty string, so readers never need a null check on
        // reason.
        this.reason = reason ?? string.Empty;
    }
}
