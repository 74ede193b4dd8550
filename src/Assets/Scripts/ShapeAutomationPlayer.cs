/*
 * Keeps a playback clock that advances in unscaled time while playing, and each frame it evaluates
 * the clips' active tracks and applies the values to the resolved objects. A cache of the last
 * applied value and time per clip track decides, by each track's update policy, whether a value is
 * sent again. The cache is cleared whenever playback state is reset. Playback stops by itself only
 * when every clip plays once; any other loop mode keeps it running until it is paused or stopped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays automation clips: advances the playback clock by the clips' loop modes and applies the
/// evaluated track values to their objects through GeometryManager.TryApplyAutomationValue.
/// </summary>
public sealed class ShapeAutomationPlayer : MonoBehaviour
{
    /// <summary>
    /// While playing, throttled tracks are resent at most about 15 times per second.
    /// </summary>
    private const float ThrottledApplyIntervalSeconds = 1f / 15f;

    public GeometryManager geometryManager;
    public List<ShapeAutomationClip> clips = new List<ShapeAutomationClip>();
    [Tooltip("When off, playback advances time without changing the objects.")]
    public bool applyEvaluatedValues = true;
    public float playbackTimeSeconds;

    public event Action<ShapeAutomationApplyResult> ParameterApplied;

    /// <summary>
    /// Keyed by object, clip, track index and parameter, so two tracks on one parameter are cached
    /// apart.
    /// </summary>
    private readonly Dictionary<string, float> appliedValues = new Dictionary<string, float>();
    private readonly Dictionary<string, float> appliedRealtimes = new Dictionary<string, float>();
    private bool isPlaying;
    /// <summary>
    /// Set when playback ran to its end, so Play starts over from zero.
    /// </summary>
    private bool stoppedAtEnd;

    public bool IsPlaying => isPlaying;

    private void Start()
    {
        if (geometryManager == null)
        {
            geometryManager = FindAnyObjectByType<GeometryManager>();
        }
    }

    private void Update()
    {
        if (!isPlaying)
        {
            return;
        }

        // Unscaled time keeps playback running when the time scale is changed or set to zero.
        playbackTimeSeconds += Time.unscaledDeltaTime;
        float endSeconds;
        if (TryResolvePlaybackEnd(out endSeconds) && playbackTimeSeconds >= endSeconds)
        {
            // Clamped to the end and evaluated once more, so the final values are applied exactly
            // at the end.
            playbackTimeSeconds = endSeconds;
            isPlaying = false;
            stoppedAtEnd = true;
        }

        EvaluateAt(playbackTimeSeconds);
    }

    public void Play()
    {
        float endSeconds;
        if (stoppedAtEnd || (TryResolvePlaybackEnd(out endSeconds) && playbackTimeSeconds >= endSeconds))
        {
            playbackTimeSeconds = 0f;
        }

        stoppedAtEnd = false;
        isPlaying = true;
    }

    public void Pause()
    {
        isPlaying = false;
    }

    public void Stop(bool restorePreviewBase)
    {
        isPlaying = false;
        stoppedAtEnd = false;
        playbackTimeSeconds = 0f;
        // Clearing the cache makes every track apply its start value, whatever its policy or last
        // value.
        if (restorePreviewBase)
        {
            ClearApplyCache();
            EvaluateAt(0f);
        }
    }

    public void SetPlaybackTime(float timeSeconds, bool restartPlaybackIfStopped)
    {
        // Negative times become zero; the playing state is kept, so a seek during playback
        // continues from the new time.
        playbackTimeSeconds = Mathf.Max(0f, timeSeconds);
        float endSeconds;
        // Resumes only playback that had stopped at its end, and only when the new time lies
        // before that end or there is no fixed end.
        if (restartPlaybackIfStopped && stoppedAtEnd && (!TryResolvePlaybackEnd(out endSeconds) || playbackTimeSeconds < endSeconds))
        {
            stoppedAtEnd = false;
            isPlaying = true;
        }
    }

    public float GetPlaybackTimeSeconds()
    {
        return playbackTimeSeconds;
    }

    public void ClearApplyCache()
    {
        appliedValues.Clear();
        appliedRealtimes.Clear();
    }

    public ShapeAutomationClip CreateClip(int objectRuntimeId, float durationSeconds)
    {
        ShapeAutomationClip clip = new ShapeAutomationClip
        {
            objectRuntimeId = objectRuntimeId,
            durationSeconds = Mathf.Max(0.001f, durationSeconds)
        };
        if (clips == null)
        {
            clips = new List<ShapeAutomationClip>();
        }

        clips.Add(clip);
        return clip;
    }

    /// <summary>
    /// Replaces every clip with copies of the given ones. With clearImportLock, clips whose object is not
    /// loaded in this session are retargeted to the selected object.
    /// </summary>
    public int ReplaceClips(List<ShapeAutomationClip> source, bool clearImportLock)
    {
        isPlaying = false;
        stoppedAtEnd = false;
        playbackTimeSeconds = 0f;
        ClearApplyCache();
        clips = new List<ShapeAutomationClip>();
        if (source == null)
        {
            return 0;
        }

        int selectedRuntimeId = geometryManager != null ? geometryManager.GetSelectedAutomationObjectRuntimeId() : ShapeAutomationClip.SelectedObjectRuntimeId;
        for (int i = 0; i < source.Count; i++)
        {
            if (source[i] == null)
            {
                continue;
            }

            // Clips are cloned, so later edits to the source list do not reach the player.
            ShapeAutomationClip clip = source[i].Clone();
            Shape4D.Shape4DType _;
            // A clip bound to an object the manager cannot resolve is moved to the selected
            // object, while clips already using the placeholder id stay as they are.
            if (clearImportLock &&
                clip.objectRuntimeId != ShapeAutomationClip.SelectedObjectRuntimeId &&
                (geometryManager == null || !geometryManager.TryGetAutomationTargetShape(clip.objectRuntimeId, out _)))
            {
                clip.objectRuntimeId = selectedRuntimeId;
            }

            clips.Add(clip);
        }

        return clips.Count;
    }

    /// <summary>Evaluates every clip at the given time and applies the values; returns how many were applied.</summary>
    public int EvaluateAt(float timeSeconds, Func<ShapeAutomationFrameValue, bool> filter = null)
    {
        if (!applyEvaluatedValues || clips == null)
        {
            return 0;
        }

        if (geometryManager == null)
        {
            geometryManager = FindAnyObjectByType<GeometryManager>();
            if (geometryManager == null)
            {
                return 0;
            }
        }

        int appliedCount = 0;
        float time = Mathf.Max(0f, timeSeconds);
        for (int c = 0; c < clips.Count; c++)
        {
            ShapeAutomationClip clip = clips[c];
            if (clip == null || clip.tracks == null || clip.tracks.Count == 0)
            {
                continue;
            }

            int runtimeId = clip.objectRuntimeId == ShapeAutomationClip.SelectedObjectRuntimeId
                ? geometryManager.GetSelectedAutomationObjectRuntimeId()
                : clip.objectRuntimeId;
            // With nothing selected, the placeholder stays unresolved and the clip is skipped.
            if (runtimeId == ShapeAutomationClip.SelectedObjectRuntimeId)
            {
                continue;
            }

            // If any enabled track is soloed, only soloed tracks play.
            bool anySolo = false;
            for (int t = 0; t < clip.tracks.Count; t++)
            {
                anySolo |= clip.tracks[t] != null && clip.tracks[t].enabled && clip.tracks[t].solo;
            }

            bool manualMotion = geometryManager.IsAutomationMotionManuallyControlled(runtimeId);
            float normalizedTime = clip.NormalizeTime(time);
            for (int t = 0; t < clip.tracks.Count; t++)
            {
                ShapeAutomationTrack track = clip.tracks[t];
                ShapeAutomationParameterDefinition definition;
                // Also skipped are parameters missing from the catalog or not yet implemented, and
                // motion parameters while the object's motion is under manual control.
                if (track == null || !track.enabled || track.muted || (anySolo && !track.solo) ||
                    !ShapeAutomationParameterCatalog.TryGet(track.parameterId, out definition) ||
                    !definition.currentlyImplemented ||
                    (manualMotion && ShapeAutomationParameterCatalog.ConflictsWithManualMotion(track.parameterId)))
                {
                    continue;
                }

                ShapeAutomationFrameValue frameValue = new ShapeAutomationFrameValue(clip, track, definition, time, definition.Coerce(track.Evaluate(normalizedTime)));
                string cacheKey = runtimeId + "|" + clip.clipId + "|" + t + "|" + track.parameterId;
                // The filter runs before the cache check, so a filtered-out value leaves the cache
                // unchanged.
                if ((filter != null && !filter(frameValue)) || !ShouldApply(cacheKey, track.updatePolicy, frameValue.value))
                {
                    continue;
                }

                string reason;
                bool applied = geometryManager.TryApplyAutomationValue(runtimeId, track.parameterId, frameValue.value, out reason);
                // Only applied values are cached, so a rejected value is tried again on the next
                // evaluation.
                if (applied)
                {
                    appliedValues[cacheKey] = frameValue.value;
                    appliedRealtimes[cacheKey] = Time.realtimeSinceStartup;
                    appliedCount++;
                }

                // Listeners hear about both applied and rejected values, together with the
                // manager's reason.
                ParameterApplied?.Invoke(new ShapeAutomationApplyResult(frameValue, applied, reason));
            }
        }

        return appliedCount;
    }

    private bool ShouldApply(string cacheKey, ShapeAutomationUpdatePolicy policy, float value)
    {
        float lastValue;
        if (!appliedValues.TryGetValue(cacheKey, out lastValue))
        {
            // A value not applied before is always sent.
            return true;
        }

        switch (policy)
        {
            case ShapeAutomationUpdatePolicy.Continuous:
                return true;
            case ShapeAutomationUpdatePolicy.Throttled:
                // Sent when the value changed and, during playback, at least one throttle interval
                // has passed; while not playing, any change is sent at once.
                return !Mathf.Approximately(lastValue, value) &&
                       (!isPlaying || Time.realtimeSinceStartup - appliedRealtimes[cacheKey] >= ThrottledApplyIntervalSeconds);
            case ShapeAutomationUpdatePolicy.OnRelease:
                // Held back during playback and sent, if changed, only by an evaluation made while
                // not playing, such as the final one at the end of playback.
                return !isPlaying && !Mathf.Approximately(lastValue, value);
            default:
                return !Mathf.Approximately(lastValue, value);
        }
    }

    // Playback ends only when no clip keeps going: every clip plays Once and the longest one is done.
    private bool TryResolvePlaybackEnd(out float endSeconds)
    {
        endSeconds = 0f;
        if (clips == null || clips.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < clips.Count; i++)
        {
            if (clips[i] == null)
            {
                continue;
            }

            // A single clip in any mode other than Once means playback has no fixed end.
            if (clips[i].loopMode != ShapeAutomationLoopMode.Once)
            {
                return false;
            }

            // The longest duration wins: Once clips of 2 s and 5 s end playback at 5 s. Null clips
            // are skipped, so a list of only null clips yields no end.
            endSeconds = Mathf.Max(endSeconds, Mathf.Max(0.001f, clips[i].durationSeconds));
        }

        return endSeconds > 0f;
    }
}
