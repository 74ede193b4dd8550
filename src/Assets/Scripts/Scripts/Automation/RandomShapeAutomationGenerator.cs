/*
 * Picks random float parameters that the target shape supports and writes them as preset curves
 * into a clip on the automation player. A System.Random seeded by the caller drives every choice.
 * Clips already on the object are reused or replaced before the tracks are written.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Builds a random automation clip for one object from the parameters the catalog offers for its shape.</summary>
public static class RandomShapeAutomationGenerator
{
    private static readonly ShapeAutomationCurvePreset[] Presets =
    {
        ShapeAutomationCurvePreset.Sine,
        ShapeAutomationCurvePreset.Triangle,
        ShapeAutomationCurvePreset.EaseInOut,
        ShapeAutomationCurvePreset.Pulse,
        ShapeAutomationCurvePreset.Saw,
        ShapeAutomationCurvePreset.RandomHold
    };

    public static int CreateSeed(int runtimeId)
    {
        // Mixes the current ticks with the object id, and the mask clears the sign bit so the seed
        // is never negative.
        return unchecked((int)DateTime.UtcNow.Ticks ^ (runtimeId * 397)) & int.MaxValue;
    }

    /// <summary>
    /// Creates 3-5 smoothly varying tracks on the target object. With replaceTargetClip the object's
    /// existing clips are dropped; otherwise the tracks join its current clip.
    /// </summary>
    public static bool TryCreateRandomClip(
        ShapeAutomationPlayer player,
        GeometryManager geometryManager,
        int runtimeId,
        int seed,
        float durationSeconds,
        bool replaceTargetClip,
        ShapeAutomationLoopMode loopMode,
        out ShapeAutomationClip clip,
        out string reason)
    {
        clip = null;
        if (player == null || geometryManager == null)
        {
            reason = "Random automation needs Geometry Manager and Automation Player.";
            return false;
        }

        Shape4D.Shape4DType shape;
        // The placeholder id for the selected object is rejected, so a concrete object id is
        // required.
        if (runtimeId == ShapeAutomationClip.SelectedObjectRuntimeId || !geometryManager.TryGetAutomationTargetShape(runtimeId, out shape))
        {
            reason = "No selected object to automate.";
            return false;
        }

        List<ShapeAutomationParameterDefinition> candidates = ShapeAutomationParameterCatalog.GetAvailableForShape(shape);
        // Only continuous float parameters that accept curves remain, and color ramp and palette
        // entries are left out.
        candidates.RemoveAll(definition => !definition.supportsCurves ||
                                           definition.valueKind != ShapeAutomationValueKind.Float ||
                                           definition.updatePolicy != ShapeAutomationUpdatePolicy.Continuous ||
                                           definition.id.Contains(".ramp.color") ||
                                           definition.id.Contains(".palette.color"));
        if (candidates.Count == 0)
        {
            reason = "No continuous automation parameters for " + shape + ".";
            return false;
        }

        if (player.clips == null)
        {
            player.clips = new List<ShapeAutomationClip>();
        }

        // Walks backward so RemoveAt does not shift unvisited entries; when clips are kept, the
        // last assignment wins, so the lowest-index matching clip is reused.
        for (int i = player.clips.Count - 1; i >= 0; i--)
        {
            ShapeAutomationClip existing = player.clips[i];
            if (existing == null || existing.objectRuntimeId != runtimeId)
            {
                continue;
            }

            if (replaceTargetClip)
            {
                player.clips.RemoveAt(i);
            }
            else
            {
                clip = existing;
            }
        }

        if (clip == null)
        {
            clip = player.CreateClip(runtimeId, durationSeconds);
        }

        // An existing clip's duration and loop mode are overwritten as well, and durations below
        // 0.001 are raised to 0.001.
        clip.durationSeconds = Mathf.Max(0.001f, durationSeconds);
        clip.loopMode = loopMode;
        System.Random random = new System.Random(seed);
        // Next(3, 6) yields 3, 4 or 5, capped by the number of parameters available.
        int trackCount = Mathf.Min(candidates.Count, random.Next(3, 6));
        for (int i = 0; i < trackCount; i++)
        {
            // Swaps the pick into position i, a partial shuffle, so no parameter is picked twice.
            int pick = random.Next(i, candidates.Count);
            ShapeAutomationParameterDefinition definition = candidates[pick];
            candidates[pick] = candidates[i];
            candidates[i] = definition;

            ShapeAutomationTrack track;
            if (!clip.TryGetTrack(definition.id, out track))
            {
                // A track already on the clip for this parameter is reused, and its range and
                // curve are overwritten.
                track = clip.AddTrack(definition.id);
            }

            // The minimum falls in the lowest 30% of the range and the maximum in the highest 30%:
            // for 0..10 with draws of 0.5 and 0.2, the minimum is 1.5 and the maximum 9.4.
            track.minValue = Mathf.Lerp(definition.minValue, definition.maxValue, (float)random.NextDouble() * 0.3f);
            track.maxValue = Mathf.Lerp(definition.minValue, definition.maxValue, 1f - (float)random.NextDouble() * 0.3f);
            track.curve = ShapeAutomationTrack.CreatePresetCurve(Presets[random.Next(Presets.Length)], track.minValue, track.maxValue);
        }

        reason = string.Format("Random {0:0.##}s automation: {1} track{2} on object {3} (seed {4}).", clip.durationSeconds, trackCount, trackCount == 1 ? string.Empty : "s", runtimeId, seed);
        return true;
    }
}
