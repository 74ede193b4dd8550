/*
 * Implements the track-editing commands of the shape automation panel. These cover zooming and
 * panning the curve timeline, focusing tracks, a multi-track batch selection, enable/mute/solo
 * toggles, duplication, copying and pasting automation lines as JSON on the system clipboard, and
 * changing a track's parameter type with a remap of its values. The shared state is the focused
 * index selectedTrackIndex, the index set selectedTrackIndices and the multiTrackSelectionEnabled
 * flag. GetSelectedTrackBatchIndices normalizes these and returns the sorted indices a batch
 * command works on. Many public commands first try a batch variant, which acts only when
 * multi-select is on and more than one track is in the batch, and otherwise fall back to the
 * focused track. Paths that change tracks call RecordAutomationUndoState before the change, then
 * refresh the inputs, the lane visibility and the track list, and report through UpdateReadout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed partial class ShapeAutomationPanelController
{
	/// <summary>
	/// Picks the narrowest available target in order: a selected two-dot segment, then a single
	/// selected dot, then the whole key range of the track.
	/// </summary>
	public void ZoomCurveToSelectedRange()
	{
		ShapeAutomationTrack track;
		if (!TryGetSelectedTrack(out track) || track == null || track.curve == null || track.curve.length == 0)
		{
			UpdateReadout("Select a track or two dots before zooming to a range.");
			return;
		}

		if (HasSelectedCurveSegment(track))
		{
			float segmentStart = track.curve.keys[selectedCurveSegmentStartIndex].time;
			float segmentEnd = track.curve.keys[selectedCurveSegmentEndIndex].time;
			// Pads each side by 18% of the segment length, but never by less than
			// TouchpadScrollDeadZone; a segment from 0.2 to 0.6 gets 0.072 of padding if that
			// exceeds the dead zone.
			float padding = Mathf.Max(TouchpadScrollDeadZone, (segmentEnd - segmentStart) * 0.18f);
			SetCurveViewWindow(segmentStart - padding, segmentEnd + padding);
			UpdateReadout("Timeline zoomed to selected segment.");
			return;
		}

		if (selectedCurveKeyIndex >= 0 && selectedCurveKeyIndex < track.curve.length)
		{
			float selectedTime = track.curve.keys[selectedCurveKeyIndex].time;
			// A single dot gets a fixed window 0.16 wide centred on its time.
			SetCurveViewWindow(selectedTime - 0.08f, selectedTime + 0.08f);
			UpdateReadout("Timeline zoomed to selected dot.");
			return;
		}

		// Seeding minimum at 1 and maximum at 0 lets the first key set both; with one key at 0.5
		// both end up at 0.5.
		float minimum = 1f;
		float maximum = 0f;
		Keyframe[] keys = track.curve.keys;
		for (int i = 0; i < keys.Length; i++)
		{
			minimum = Mathf.Min(minimum, keys[i].time);
			maximum = Mathf.Max(maximum, keys[i].time);
		}

		// Enforces a minimum span of 0.02 so a single key or stacked keys still give a visible
		// window; keys at 0.2 and 0.6 give span 0.4, padding 0.048, window 0.152 to 0.648, while
		// one key at 0.5 gives window 0.48 to 0.52.
		float span = Mathf.Max(0.02f, maximum - minimum);
		float padded = Mathf.Max(0.02f, span * 0.12f);
		SetCurveViewWindow(minimum - padded, maximum + padded);
		UpdateReadout("Timeline zoomed to the selected track's key range.");
	}

	public void PanCurveView(float direction)
	{
		// The window is normalized before its span is measured, so the full-track check and the
		// shift use the corrected bounds.
		NormalizeCurveViewWindow();
		float span = curveViewEnd - curveViewStart;
		// A span of about 1 means the whole 0 to 1 timeline is already visible, so there is
		// nothing to pan to.
		if (span >= 0.9999f)
		{
			UpdateReadout("Timeline already shows the full track.");
			return;
		}

		// Moves 35% of the visible span per call; Unity's Mathf.Sign returns 1 for zero, so a
		// direction of 0 pans later, which matches the "later" message below.
		float shift = Mathf.Sign(direction) * span * 0.35f;
		SetCurveViewWindow(curveViewStart + shift, curveViewEnd + shift);
		UpdateReadout(direction < 0f ? "Timeline panned earlier." : "Timeline panned later.");
	}

	public void SelectNextTrack()
	{
		if (!HasTracks())
		{
			UpdateReadout("No tracks on selected object.");
			return;
		}

		// Adding the count before the modulo wraps around the end; with 3 tracks, index 2 becomes
		// 0 and an index of -1 also becomes 0.
		selectedTrackIndex = (selectedTrackIndex + 1 + currentClip.tracks.Count) % currentClip.tracks.Count;
		// In multi-select mode, stepping adds each focused track to the batch instead of replacing
		// it; with multi-select off the batch set is emptied.
		if (multiTrackSelectionEnabled)
		{
			selectedTrackIndices.Add(selectedTrackIndex);
		}
		else
		{
			selectedTrackIndices.Clear();
		}
		ResetCurveSelection();
		SyncSelectedTrackInputs(currentClip.tracks[selectedTrackIndex]);
		EnsureSelectedTrackLaneVisible();
		UpdateTrackList();
		UpdateReadout("Track focused: " + FormatTrackDisplayName(currentClip.tracks[selectedTrackIndex]) + ".");
	}

	public void SelectTrackIndex(int index)
	{
		if (!HasTracks())
		{
			UpdateReadout("No tracks on selected object.");
			return;
		}

		// Out-of-range indices are clamped to the first or last track rather than rejected.
		selectedTrackIndex = Mathf.Clamp(index, 0, currentClip.tracks.Count - 1);
		if (multiTrackSelectionEnabled)
		{
			selectedTrackIndices.Add(selectedTrackIndex);
		}
		else
		{
			selectedTrackIndices.Clear();
		}
		ResetCurveSelection();
		ShapeAutomationTrack selected = currentClip.tracks[selectedTrackIndex];
		SyncSelectedTrackInputs(selected);
		EnsureSelectedTrackLaneVisible();
		UpdateTrackList();
		UpdateReadout(selected != null ? "Track focused: " + FormatTrackDisplayName(selected) + "." : "Track focused.");
	}

	public void ToggleMultiTrackSelectionMode()
	{
		multiTrackSelectionEnabled = !multiTrackSelectionEnabled;
		// Normalizing here seeds the set with the focused track when multi-select is switched on
		// with an empty set, so the count in the message is at least 1.
		NormalizeTrackSelectionSet();
		UpdateTrackList();
		UpdateReadout(multiTrackSelectionEnabled
			? "Multi-select on: " + SelectedTrackBatchCount() + " track" + (SelectedTrackBatchCount() == 1 ? string.Empty : "s") + " selected."
			: "Multi-select off: focused track only.");
	}

	public void SelectAllTracksForBatch()
	{
		if (!HasTracks())
		{
			UpdateReadout("No tracks on selected object.");
			return;
		}

		// Turns multi-select on as a side effect, so the following batch commands act on every
		// track.
		multiTrackSelectionEnabled = true;
		selectedTrackIndices.Clear();
		for (int i = 0; i < currentClip.tracks.Count; i++)
		{
			selectedTrackIndices.Add(i);
		}
		// Clamping keeps focus valid even if it was -1 after an empty clip.
		selectedTrackIndex = Mathf.Clamp(selectedTrackIndex, 0, currentClip.tracks.Count - 1);
		SyncSelectedTrackInputs(currentClip.tracks[selectedTrackIndex]);
		EnsureSelectedTrackLaneVisible();
		UpdateTrackList();
		UpdateReadout("All " + currentClip.tracks.Count + " tracks selected for batch actions.");
	}

	public void ClearBatchTrackSelection()
	{
		selectedTrackIndices.Clear();
		multiTrackSelectionEnabled = false;
		if (HasTracks())
		{
			selectedTrackIndex = Mathf.Clamp(selectedTrackIndex, 0, currentClip.tracks.Count - 1);
		}
		UpdateTrackList();
		UpdateReadout(HasTracks() ? "Batch selection cleared; focused track only." : "Batch selection cleared.");
	}

	/// <summary>
	/// Pushes the track's fields into the inputs with SetTextWithoutNotify so no change callbacks
	/// fire while the panel refreshes.
	/// </summary>
	private void SyncSelectedTrackInputs(ShapeAutomationTrack track)
	{
		if (track == null)
		{
			return;
		}

		if (parameterIdInput != null)
		{
			parameterIdInput.SetTextWithoutNotify(track.parameterId);
		}
		if (minValueInput != null)
		{
			// The "0.###" invariant format keeps at most three decimals and drops trailing zeros,
			// so 1.23456 shows as "1.235" and 2 shows as "2".
			minValueInput.SetTextWithoutNotify(track.minValue.ToString("0.###", CultureInfo.InvariantCulture));
		}
		if (maxValueInput != null)
		{
			maxValueInput.SetTextWithoutNotify(track.maxValue.ToString("0.###", CultureInfo.InvariantCulture));
		}
		// Duration belongs to the clip rather than the track, so it needs its own null check.
		if (durationInput != null && currentClip != null)
		{
			durationInput.SetTextWithoutNotify(currentClip.durationSeconds.ToString("0.###", CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// Calling this normalizes the selection set as a side effect, through
	/// GetSelectedTrackBatchIndices.
	/// </summary>
	public int SelectedTrackBatchCount()
	{
		return GetSelectedTrackBatchIndices().Count;
	}

	/// <summary>
	/// Returns an empty list only when there are no tracks; otherwise it always returns at least
	/// the clamped focused index, sorted ascending, so batch loops can rely on valid and ordered
	/// indices.
	/// </summary>
	private List<int> GetSelectedTrackBatchIndices()
	{
		List<int> indices = new List<int>();
		if (!HasTracks())
		{
			return indices;
		}

		// Removes out-of-range entries before reading the set, and may change selectedTrackIndex.
		NormalizeTrackSelectionSet();
		if (multiTrackSelectionEnabled && selectedTrackIndices.Count > 0)
		{
			foreach (int index in selectedTrackIndices)
			{
				if (index >= 0 && index < currentClip.tracks.Count)
				{
					indices.Add(index);
				}
			}
		}

		// With multi-select off, or no valid batch entries, the focused track alone forms the
		// batch.
		if (indices.Count == 0)
		{
			indices.Add(Mathf.Clamp(selectedTrackIndex, 0, currentClip.tracks.Count - 1));
		}
		indices.Sort();
		return indices;
	}

	private bool HasBatchTrackSelection()
	{
		// True only when more than one track is in the batch; a single selected track counts as a
		// normal focus.
		return multiTrackSelectionEnabled && SelectedTrackBatchCount() > 1;
	}

	private bool IsTrackBatchSelected(int trackIndex)
	{
		// Reads the raw set without normalizing, so it may report an index that is no longer in
		// range.
		return multiTrackSelectionEnabled && selectedTrackIndices.Contains(trackIndex);
	}

	/// <summary>
	/// Keeps the selection consistent after tracks change: focus becomes -1 with no tracks and is
	/// otherwise clamped into range, stale indices are dropped, and an empty set in multi-select
	/// mode is reseeded with the focused track.
	/// </summary>
	private void NormalizeTrackSelectionSet()
	{
		if (!HasTracks())
		{
			selectedTrackIndices.Clear();
			selectedTrackIndex = -1;
			return;
		}

		selectedTrackIndex = Mathf.Clamp(selectedTrackIndex, 0, currentClip.tracks.Count - 1);
		// Stale indices are gathered first and removed afterwards, because removing from the set
		// while enumerating it would throw.
		List<int> stale = new List<int>();
		foreach (int index in selectedTrackIndices)
		{
			if (index < 0 || index >= currentClip.tracks.Count)
			{
				stale.Add(index);
			}
		}
		for (int i = 0; i < stale.Count; i++)
		{
			selectedTrackIndices.Remove(stale[i]);
		}

		if (multiTrackSelectionEnabled && selectedTrackIndices.Count == 0)
		{
			selectedTrackIndices.Add(selectedTrackIndex);
		}
	}

	/// <summary>
	/// Shifts batch indices down past a removed track so they keep pointing at the same tracks;
	/// with track 1 removed, {0, 2, 3} becomes {0, 1, 2}.
	/// </summary>
	private void RebuildSelectedTrackSetAfterRemoval(int removedIndex)
	{
		if (!multiTrackSelectionEnabled || selectedTrackIndices.Count == 0)
		{
			selectedTrackIndices.Clear();
			return;
		}

		HashSet<int> rebuilt = new HashSet<int>();
		foreach (int index in selectedTrackIndices)
		{
			if (index == removedIndex)
			{
				continue;
			}
			int shifted = index > removedIndex ? index - 1 : index;
			// The bounds check uses the clip's count at call time, so any index that would now
			// point past the end is dropped.
			if (currentClip != null && currentClip.tracks != null && shifted >= 0 && shifted < currentClip.tracks.Count)
			{
				rebuilt.Add(shifted);
			}
		}
		selectedTrackIndices.Clear();
		foreach (int index in rebuilt)
		{
			selectedTrackIndices.Add(index);
		}
	}

	/// <summary>
	/// Clicking a track focuses it and flips its batch membership; the last remaining member cannot
	/// be removed, so the batch never becomes empty here.
	/// </summary>
	private void ToggleTrackBatchSelection(int trackIndex)
	{
		if (!HasTracks() || trackIndex < 0 || trackIndex >= currentClip.tracks.Count)
		{
			return;
		}

		// Focus moves to the clicked track even when the click removes it from the batch, so the
		// primary track may lie outside the set.
		selectedTrackIndex = trackIndex;
		ShapeAutomationTrack focused = currentClip.tracks[selectedTrackIndex];
		SyncSelectedTrackInputs(focused);
		if (selectedTrackIndices.Contains(trackIndex))
		{
			if (selectedTrackIndices.Count > 1)
			{
				selectedTrackIndices.Remove(trackIndex);
			}
		}
		else
		{
			selectedTrackIndices.Add(trackIndex);
		}

		ResetCurveSelection();
		EnsureSelectedTrackLaneVisible();
		UpdateTrackList();
		UpdateReadout(SelectedTrackBatchCount() + " track" + (SelectedTrackBatchCount() == 1 ? string.Empty : "s") + " selected. Primary: " + FormatTrackDisplayName(focused) + ".");
	}

	public void ToggleSelectedTrackEnabled()
	{
		// A batch toggle takes precedence; the single-track path below runs only when no
		// multi-track batch applies.
		string multiReason;
		if (TryToggleSelectedTracksEnabled(out multiReason))
		{
			UpdateReadout(multiReason);
			return;
		}

		ShapeAutomationTrack track;
		if (!TryGetSelectedTrack(out track))
		{
			UpdateReadout("No focused track.");
			return;
		}
		// The undo snapshot is taken only after a track is known to exist, so a failed toggle
		// leaves no empty undo entry.
		RecordAutomationUndoState();

		track.enabled = !track.enabled;
		UpdateTrackList();
		UpdateReadout(track.enabled ? "Track enabled." : "Track disabled.");
	}

	public void ToggleSelectedTrackMuted()
	{
		string multiReason;
		if (TryToggleSelectedTracksMuted(out multiReason))
		{
			UpdateReadout(multiReason);
			return;
		}

		ShapeAutomationTrack track;
		if (!TryGetSelectedTrack(out track))
		{
			UpdateReadout("No focused track.");
			return;
		}
		RecordAutomationUndoState();

		track.muted = !track.muted;
		UpdateTrackList();
		UpdateReadout(track.muted ? "Track muted." : "Track unmuted.");
	}

	public void ToggleSelectedTrackSolo()
	{
		string multiReason;
		if (TryToggleSelectedTracksSolo(out multiReason))
		{
			UpdateReadout(multiReason);
			return;
		}

		ShapeAutomationTrack track;
		if (!TryGetSelectedTrack(out track))
		{
			UpdateReadout("No focused track.");
			return;
		}
		RecordAutomationUndoState();

		track.solo = !track.solo;
		UpdateTrackList();
		UpdateReadout(track.solo ? "Track soloed." : "Track unsoloed.");
	}

	public void DuplicateSelectedTrack()
	{
		string multiReason;
		if (TryDuplicateSelectedTracks(out multiReason))
		{
			UpdateReadout(multiReason);
			return;
		}

		ShapeAutomationTrack track;
		if (!TryGetSelectedTrack(out track))
		{
			UpdateReadout("No focused track.");
			return;
		}
		RecordAutomationUndoState();

		// The clone is appended at the end and becomes the focused track, so the focus moves to
		// the new copy.
		currentClip.tracks.Add(track.Clone());
		selectedTrackIndex = currentClip.tracks.Count - 1;
		ResetCurveSelection();
		EnsureSelectedTrackLaneVisible();
		UpdateTrackList();
		UpdateReadout("Track duplicated: " + track.parameterId + ".");
	}

	/// <summary>
	/// Both outcomes only show the returned message; success and failure differ just in its text.
	/// </summary>
	public void CopySelectedTrack()
	{
		string reason;
		if (TryCopySelectedTrackToClipboard(out reason))
		{
			UpdateReadout(reason);
			return;
		}

		UpdateReadout(reason);
	}

	/// <summary>
	/// A multi-track batch is copied as a line set; otherwise the focused track is copied as a
	/// single line.
	/// </summary>
	public bool TryCopySelectedTrackToClipboard(out string reason)
	{
		if (TryCopySelectedTrackLines(out reason))
		{
			return true;
		}

		ShapeAutomationTrack track;
		if (!TryGetSelectedTrack(out track))
		{
			reason = "No focused track.";
			return false;
		}

		CopyTrackLineToClipboard(track);
		reason = "Automation line copied from " + FormatTrackDisplayName(track) + ".";
		return true;
	}

	/// <summary>
	/// Batch toggles set every track to one shared state rather than flipping each: if any selected
	/// track is disabled they all become enabled, and only when all are enabled do they all become
	/// disabled.
	/// </summary>
	private bool TryToggleSelectedTracksEnabled(out string reason)
	{
		reason = string.Empty;
		List<int> indices = GetSelectedTrackBatchIndices();
		if (!multiTrackSelectionEnabled || indices.Count <= 1)
		{
			return false;
		}

		bool enable = false;
		for (int i = 0; i < indices.Count; i++)
		{
			// For example, tracks enabled, disabled and enabled give enable = true, so all three
			// end up enabled.
			enable |= !currentClip.tracks[indices[i]].enabled;
		}

		// The new state is decided before the undo snapshot and before any write, so the snapshot
		// holds the original mix of states.
		RecordAutomationUndoState();
		for (int i = 0; i < indices.Count; i++)
		{
			currentClip.tracks[indices[i]].enabled = enable;
		}

		UpdateTrackList();
		reason = enable ? indices.Count + " tracks enabled." : indices.Count + " tracks disabled.";
		return true;
	}

	private bool TryToggleSelectedTracksMuted(out string reason)
	{
		reason = string.Empty;
		List<int> indices = GetSelectedTrackBatchIndices();
		if (!multiTrackSelectionEnabled || indices.Count <= 1)
		{
			return false;
		}

		bool mute = false;
		for (int i = 0; i < indices.Count; i++)
		{
			// Same rule as for enabling: any unmuted track makes the batch mute, and only an
			// all-muted batch is unmuted.
			mute |= !currentClip.tracks[indices[i]].muted;
		}

		RecordAutomationUndoState();
		for (int i = 0; i < indices.Count; i++)
		{
			currentClip.tracks[indices[i]].muted = mute;
		}

		UpdateTrackList();
		reason = mute ? indices.Count + " tracks muted." : indices.Count + " tracks unmuted.";
		return true;
	}

	private bool TryToggleSelectedTracksSolo(out string reason)
	{
		reason = string.Empty;
		List<int> indices = GetSelectedTrackBatchIndices();
		if (!multiTrackSelectionEnabled || indices.Count <= 1)
		{
			return false;
		}

		bool solo = false;
		for (int i = 0; i < indices.Count; i++)
		{
			// Any unsoloed track makes the batch solo, and only an all-soloed batch is unsoloed.
			solo |= !currentClip.tracks[indices[i]].solo;
		}

		RecordAutomationUndoState();
		for (int i = 0; i < indices.Count; i++)
		{
			currentClip.tracks[indices[i]].solo = solo;
		}

		UpdateTrackList();
		reason = solo ? indices.Count + " tracks soloed." : indices.Count + " tracks unsoloed.";
		return true;
	}

	private bool TryDuplicateSelectedTracks(out string reason)
	{
		reason = string.Empty;
		List<int> indices = GetSelectedTrackBatchIndices();
		if (!multiTrackSelectionEnabled || indices.Count <= 1)
		{
			return false;
		}

		RecordAutomationUndoState();
		// The count is captured before appending, so the clones occupy consecutive indices
		// starting here; with 4 tracks and {1, 3} selected, the clones land at 4 and 5.
		int firstDuplicateIndex = currentClip.tracks.Count;
		for (int i = 0; i < indices.Count; i++)
		{
			// Clones are appended in ascending source order, because the batch indices are sorted.
			currentClip.tracks.Add(currentClip.tracks[indices[i]].Clone());
		}

		// The selection moves to the new copies, and focus goes to the first copy.
		selectedTrackIndices.Clear();
		for (int i = 0; i < indices.Count; i++)
		{
			selectedTrackIndices.Add(firstDuplicateIndex + i);
		}
		selectedTrackIndex = firstDuplicateIndex;
		ResetCurveSelection();
		SyncSelectedTrackInputs(currentClip.tracks[selectedTrackIndex]);
		EnsureSelectedTrackLaneVisible();
		UpdateTrackList();
		reason = indices.Count + " tracks duplicated.";
		return true;
	}

	private bool TryCopySelectedTrackLines(out string reason)
	{
		reason = string.Empty;
		List<int> indices = GetSelectedTrackBatchIndices();
		if (!multiTrackSelectionEnabled || indices.Count <= 1)
		{
			return false;
		}

		CopyTrackLinesToClipboard(indices);
		reason = indices.Count + " automation lines copied.";
		return true;
	}

	private void CopyTrackLineToClipboard(ShapeAutomationTrack track)
	{
		if (track == null)
		{
			return;
		}

		// A single line is written as pretty-printed JSON of ShapeAutomationLineClipboard; the
		// paste side also accepts this form.
		UnityEngine.GUIUtility.systemCopyBuffer = UnityEngine.JsonUtility.ToJson(new ShapeAutomationLineClipboard(track), true);
	}

	/// <summary>
	/// Several tracks are written as one ShapeAutomationLineSetClipboard, in the order of the given
	/// indices; invalid indices are skipped rather than failing the copy.
	/// </summary>
	private void CopyTrackLinesToClipboard(List<int> indices)
	{
		if (indices == null || currentClip == null || currentClip.tracks == null)
		{
			return;
		}

		ShapeAutomationLineSetClipboard clipboard = new ShapeAutomationLineSetClipboard();
		for (int i = 0; i < indices.Count; i++)
		{
			int index = indices[i];
			if (index < 0 || index >= currentClip.tracks.Count)
			{
				continue;
			}

			clipboard.lines.Add(new ShapeAutomationLineClipboard(currentClip.tracks[index]));
		}

		UnityEngine.GUIUtility.systemCopyBuffer = UnityEngine.JsonUtility.ToJson(clipboard, true);
	}

	public void PasteTrackIntoSelected()
	{
		string reason;
		if (TryPasteTrackIntoSelected(out reason))
		{
			UpdateReadout(reason);
			return;
		}

		UpdateReadout(reason);
	}

	public void PasteTrackAsNew()
	{
		string reason;
		if (TryPasteTrackAsNew(out reason))
		{
			UpdateReadout(reason);
			return;
		}

		UpdateReadout(reason);
	}

	/// <summary>
	/// With a multi-track batch each selected track receives a line from the clipboard; otherwise
	/// only the focused track's curve is replaced.
	/// </summary>
	public bool TryPasteTrackIntoSelected(out string reason)
	{
		List<int> selectedIndices = GetSelectedTrackBatchIndices();
		if (multiTrackSelectionEnabled && selectedIndices.Count > 1)
		{
			return TryPasteTrackLinesIntoSelectedBatch(selectedIndices, out reason);
		}

		ShapeAutomationTrack track;
		if (!TryGetSelectedTrack(out track))
		{
			reason = "Select a track before pasting automation line data.";
			return false;
		}

		AnimationCurve pasted;
		// The clipboard is parsed before the undo snapshot, so unusable clipboard data changes
		// nothing and records nothing.
		if (!TryCreateLineCurveFromClipboard(track, out pasted, out reason))
		{
			return false;
		}

		RecordAutomationUndoState();
		track.curve = pasted;
		ResetCurveSelection();
		SyncSelectedTrackInputs(track);
		EnsureSelectedTrackLaneVisible();
		UpdateTrackList();
		reason = "Automation line pasted onto " + FormatTrackDisplayName(track) + ".";
		return true;
	}

	/// <summary>
	/// All curves are built before any track is touched, so a failure on any target leaves every
	/// track unchanged and records no undo state.
	/// </summary>
	private bool TryPasteTrackLinesIntoSelectedBatch(List<int> indices, out string reason)
	{
		if (indices == null || indices.Count == 0 || !HasTracks())
		{
			reason = "Select tracks before pasting automation line data.";
			return false;
		}

		List<AnimationCurve> pastedCurves = new List<AnimationCurve>(indices.Count);
		for (int i = 0; i < indices.Count; i++)
		{
			ShapeAutomationTrack target = currentClip.tracks[indices[i]];
			AnimationCurve pasted;
			// Passing i pairs the i-th selected track, in ascending index order, with the i-th
			// line of a copied line set; a single-line clipboard gives every target the same line.
			if (!TryCreateLineCurveFromClipboard(target, i, out pasted, out reason))
			{
				return false;
			}
			pastedCurves.Add(pasted);
		}

		RecordAutomationUndoState();
		for (int i = 0; i < indices.Count; i++)
		{
			currentClip.tracks[indices[i]].curve = pastedCurves[i];
		}

		ResetCurveSelection();
		SyncSelectedTrackInputs(currentClip.tracks[selectedTrackIndex]);
		EnsureSelectedTrackLaneVisible();
		UpdateTrackList();
		reason = indices.Count + " automation lines pasted onto selected tracks.";
		return true;
	}

	/// <summary>
	/// Builds a new track from the parameter and range inputs and gives it the clipboard line as
	/// its curve; an object is captured first if no clip is open yet.
	/// </summary>
	public bool TryPasteTrackAsNew(out string reason)
	{
		if (currentClip == null)
		{
			CaptureSelectedObject();
		}

		if (currentClip == null)
		{
			reason = "Capture an object before pasting a track.";
			return false;
		}

		string parameterId = parameterIdInput != null ? parameterIdInput.text : string.Empty;
		ShapeAutomationParameterDefinition definition;
		if (!TryResolveAutomationParameter(parameterId, out definition, out reason))
		{
			return false;
		}

		float min = ReadFloat(minValueInput, definition.minValue);
		float max = ReadFloat(maxValueInput, definition.maxValue);
		// If the two range inputs are approximately equal, both fall back to the parameter's
		// default range, which avoids a zero-width range.
		if (Mathf.Approximately(min, max))
		{
			min = definition.minValue;
			max = definition.maxValue;
		}

		// Min and max are sorted here, so reversed inputs still give minValue below maxValue.
		ShapeAutomationTrack track = new ShapeAutomationTrack(definition)
		{
			minValue = Mathf.Min(min, max),
			maxValue = Mathf.Max(min, max),
			enabled = true,
			muted = false,
			solo = false
		};

		AnimationCurve pasted;
		if (!TryCreateLineCurveFromClipboard(track, out pasted, out reason))
		{
			return false;
		}
		// The curve is set before the undo snapshot, but the track is not yet in the clip, so the
		// snapshot still reflects the state before the paste.
		track.curve = pasted;

		RecordAutomationUndoState();
		if (currentClip.tracks == null)
		{
			currentClip.tracks = new List<ShapeAutomationTrack>();
		}
		currentClip.tracks.Add(track);
		selectedTrackIndex = currentClip.tracks.Count - 1;
		ResetCurveSelection();
		SyncSelectedTrackInputs(track);
		EnsureSelectedTrackLaneVisible();
		UpdateTrackList();
		reason = "New " + FormatTrackDisplayName(track) + " track created from copied line.";
		return true;
	}

	private bool TryCreateLineCurveFromClipboard(ShapeAutomationTrack targetTrack, out AnimationCurve curve, out string reason)
	{
		return TryCreateLineCurveFromClipboard(targetTrack, 0, out curve, out reason);
	}

	/// <summary>
	/// Accepts either clipboard shape: the line-set form is tried first, and the single-line form
	/// is the fallback.
	/// </summary>
	private bool TryCreateLineCurveFromClipboard(ShapeAutomationTrack targetTrack, int lineIndex, out AnimationCurve curve, out string reason)
	{
		curve = null;
		string json = UnityEngine.GUIUtility.systemCopyBuffer;
		if (string.IsNullOrWhiteSpace(json))
		{
			reason = "No automation line data on the clipboard.";
			return false;
		}

		ShapeAutomationLineSetClipboard setClipboard = null;
		try
		{
			// Parse errors in the set form are swallowed, so single-line JSON can still be tried
			// below.
			setClipboard = UnityEngine.JsonUtility.FromJson<ShapeAutomationLineSetClipboard>(json);
		}
		catch
		{
			setClipboard = null;
		}

		// Set-form data wins only when it reports line data; otherwise the text is parsed again as
		// a single line.
		if (setClipboard != null && setClipboard.HasLineData())
		{
			ShapeAutomationLineClipboard selectedLine = setClipboard.GetLine(lineIndex);
			if (selectedLine == null || !selectedLine.HasLineData())
			{
				reason = "Clipboard does not contain usable automation line data.";
				return false;
			}

			curve = selectedLine.ToCurve(targetTrack);
			reason = string.Empty;
			return true;
		}

		ShapeAutomationLineClipboard clipboard;
		try
		{
			clipboard = UnityEngine.JsonUtility.FromJson<ShapeAutomationLineClipboard>(json);
		}
		catch (Exception exception)
		{
			reason = "Clipboard does not contain automation line data: " + exception.Message;
			return false;
		}

		if (clipboard == null || !clipboard.HasLineData())
		{
			reason = "Clipboard does not contain 4D Shapes automation line data.";
			return false;
		}

		// The single-line fallback ignores lineIndex, which is why every batch target gets the
		// same curve from a single copied line.
		curve = clipboard.ToCurve(targetTrack);
		reason = string.Empty;
		return true;
	}

	/// <summary>
	/// Validates an id in three steps: it must be non-blank after trimming, it must exist in
	/// ShapeAutomationParameterCatalog, and it must be usable on the edit target.
	/// </summary>
	private bool TryResolveAutomationParameter(string parameterId, out ShapeAutomationParameterDefinition definition, out string reason)
	{
		definition = null;
		parameterId = parameterId != null ? parameterId.Trim() : string.Empty;
		if (string.IsNullOrWhiteSpace(parameterId))
		{
			reason = "Choose a parameter before changing a track type.";
			return false;
		}

		if (!ShapeAutomationParameterCatalog.TryGet(parameterId, out definition) || definition == null)
		{
			reason = "Unknown automation parameter: " + parameterId;
			return false;
		}

		int targetRuntimeId = ResolveAutomationEditTargetRuntimeId();
		Shape4D.Shape4DType targetShapeType;
		// When the target shape type can be resolved, the per-shape availability decides;
		// otherwise only the definition's currentlyImplemented flag is checked.
		if (geometryManager != null
			&& targetRuntimeId != -1
			&& geometryManager.TryGetAutomationTargetShape(targetRuntimeId, out targetShapeType))
		{
			ShapeAutomationParameterAvailability availability = definition.GetAvailability(targetShapeType);
			if (availability != ShapeAutomationParameterAvailability.Available)
			{
				// FutureRendererRequired gets the "not implemented" message; any other
				// non-available state is reported as unsupported for that shape type.
				reason = availability == ShapeAutomationParameterAvailability.FutureRendererRequired
					? definition.displayName + " is not implemented in the runtime automation player yet."
					: definition.displayName + " is not available for " + targetShapeType + ".";
				return false;
			}
		}
		else if (!definition.currentlyImplemented)
		{
			reason = definition.displayName + " is not implemented in the runtime automation player yet.";
			return false;
		}

		reason = string.Empty;
		return true;
	}

	public void ApplySelectedTrackTypeFromInput()
	{
		string parameterId = parameterIdInput != null ? parameterIdInput.text : string.Empty;
		string reason;
		if (TryApplySelectedTrackType(parameterId, out reason))
		{
			UpdateReadout(reason);
			return;
		}

		UpdateReadout(reason);
	}

	/// <summary>
	/// With a multi-track batch every selected track is converted; otherwise only the focused track
	/// is.
	/// </summary>
	public bool TryApplySelectedTrackType(string parameterId, out string reason)
	{
		List<int> selectedIndices = GetSelectedTrackBatchIndices();
		if (multiTrackSelectionEnabled && selectedIndices.Count > 1)
		{
			return TryApplySelectedTrackTypeBatch(parameterId, selectedIndices, out reason);
		}

		ShapeAutomationTrack track;
		if (!TryGetSelectedTrack(out track))
		{
			reason = "No focused track.";
			return false;
		}

		ShapeAutomationParameterDefinition definition;
		if (!TryResolveAutomationParameter(parameterId, out definition, out reason))
		{
			return false;
		}

		float appliedMin = ReadFloat(minValueInput, definition.minValue);
		float appliedMax = ReadFloat(maxValueInput, definition.maxValue);
		if (Mathf.Approximately(appliedMin, appliedMax))
		{
			appliedMin = definition.minValue;
			appliedMax = definition.maxValue;
		}

		string previousParameterId = track.parameterId;
		RecordAutomationUndoState();
		// The curve is remapped before minValue and maxValue are overwritten, because the old
		// range is read from the track itself; reversing these steps would remap from the new
		// range to itself.
		RemapTrackValueRange(track, Mathf.Min(track.minValue, track.maxValue), Mathf.Max(track.minValue, track.maxValue), Mathf.Min(appliedMin, appliedMax), Mathf.Max(appliedMin, appliedMax));
		track.parameterId = definition.id;
		track.updatePolicy = definition.updatePolicy;
		track.minValue = Mathf.Min(appliedMin, appliedMax);
		track.maxValue = Mathf.Max(appliedMin, appliedMax);

		SyncSelectedTrackInputs(track);
		UpdateTrackList();
		// Re-applying the same parameter id still remaps the range, and the message says only the
		// range was refreshed.
		reason = string.Equals(previousParameterId, definition.id, StringComparison.Ordinal)
			? "Track type already " + definition.displayName + "; range refreshed."
			: "Track type changed to " + definition.displayName + ".";
		return true;
	}

	/// <summary>
	/// Works like the single-track conversion but targets an explicit index and then focuses that
	/// track; an out-of-range index or a null track reports "No focused track."
	/// </summary>
	private bool TryApplyTrackTypeAtIndex(int trackIndex, string parameterId, out string reason)
	{
		if (currentClip == null || currentClip.tracks == null || trackIndex < 0 || trackIndex >= currentClip.tracks.Count)
		{
			reason = "No focused track.";
			return false;
		}

		ShapeAutomationParameterDefinition definition;
		if (!TryResolveAutomationParameter(parameterId, out definition, out reason))
		{
			return false;
		}

		ShapeAutomationTrack track = currentClip.tracks[trackIndex];
		if (track == null)
		{
			reason = "No focused track.";
			return false;
		}

		float appliedMin = ReadFloat(minValueInput, definition.minValue);
		float appliedMax = ReadFloat(maxValueInput, definition.maxValue);
		if (Mathf.Approximately(appliedMin, appliedMax))
		{
			appliedMin = definition.minValue;
			appliedMax = definition.maxValue;
		}

		string previousParameterId = track.parameterId;
		RecordAutomationUndoState();
		// The same remap-then-assign order applies here, for the same reason.
		RemapTrackValueRange(track, Mathf.Min(track.minValue, track.maxValue), Mathf.Max(track.minValue, track.maxValue), Mathf.Min(appliedMin, appliedMax), Mathf.Max(appliedMin, appliedMax));
		track.parameterId = definition.id;
		track.updatePolicy = definition.updatePolicy;
		track.minValue = Mathf.Min(appliedMin, appliedMax);
		track.maxValue = Mathf.Max(appliedMin, appliedMax);
		selectedTrackIndex = trackIndex;

		SyncSelectedTrackInputs(track);
		EnsureSelectedTrackLaneVisible();
		UpdateTrackList();
		reason = string.Equals(previousParameterId, definition.id, StringComparison.Ordinal)
			? "Track type already " + definition.displayName + "; range refreshed."
			: "Track type changed to " + definition.displayName + ".";
		return true;
	}

	private bool TryApplySelectedTrackTypeBatch(string parameterId, List<int> indices, out string reason)
	{
		if (indices == null || indices.Count == 0)
		{
			reason = "No selected tracks.";
			return false;
		}

		ShapeAutomationParameterDefinition definition;
		if (!TryResolveAutomationParameter(parameterId, out definition, out reason))
		{
			return false;
		}

		// The range inputs are read once and shared, so every track in the batch ends up with the
		// same new range.
		float appliedMin = ReadFloat(minValueInput, definition.minValue);
		float appliedMax = ReadFloat(maxValueInput, definition.maxValue);
		if (Mathf.Approximately(appliedMin, appliedMax))
		{
			appliedMin = definition.minValue;
			appliedMax = definition.maxValue;
		}
		float newMin = Mathf.Min(appliedMin, appliedMax);
		float newMax = Mathf.Max(appliedMin, appliedMax);

		RecordAutomationUndoState();
		for (int i = 0; i < indices.Count; i++)
		{
			ShapeAutomationTrack track = currentClip.tracks[indices[i]];
			// Each track is remapped from its own old range to the shared new one.
			RemapTrackValueRange(track, Mathf.Min(track.minValue, track.maxValue), Mathf.Max(track.minValue, track.maxValue), newMin, newMax);
			track.parameterId = definition.id;
			track.updatePolicy = definition.updatePolicy;
			track.minValue = newMin;
			track.maxValue = newMax;
		}

		SyncSelectedTrackInputs(currentClip.tracks[selectedTrackIndex]);
		UpdateTrackList();
		reason = indices.Count + " tracks changed to " + definition.displayName + ".";
		return true;
	}

	/// <summary>
	/// Rescales the key values of a curve from one value range into another, keeping each key's
	/// relative position and its slope shape; either range may be given in reversed order.
	/// </summary>
	private static void RemapTrackValueRange(ShapeAutomationTrack track, float oldMin, float oldMax, float newMin, float newMax)
	{
		if (track == null)
		{
			return;
		}

		float sortedOldMax = Mathf.Max(oldMin, oldMax);
		oldMin = Mathf.Min(oldMin, oldMax);
		oldMax = sortedOldMax;
		float sortedNewMax = Mathf.Max(newMin, newMax);
		newMin = Mathf.Min(newMin, newMax);
		newMax = sortedNewMax;

		// An empty curve has nothing to remap, so it becomes a linear ramp from newMin at time 0
		// to newMax at time 1.
		if (track.curve == null || track.curve.length == 0)
		{
			track.curve = AnimationCurve.Linear(0f, newMin, 1f, newMax);
			return;
		}

		Keyframe[] keys = track.curve.keys;
		List<Keyframe> remapped = new List<Keyframe>(keys.Length);
		// Tangents are scaled by the ratio of the range widths so slopes keep their shape; old 0
		// to 10 mapped to new 0 to 1 gives scale 0.1. A collapsed old range leaves tangents
		// unscaled.
		float scale = Mathf.Approximately(oldMin, oldMax) ? 1f : Mathf.Abs(newMax - newMin) / Mathf.Max(0.0001f, Mathf.Abs(oldMax - oldMin));
		for (int i = 0; i < keys.Length; i++)
		{
			Keyframe key = keys[i];
			// Key values outside the old range are clamped to the ends, and a collapsed old range
			// puts every key at the middle of the new range; with old 0 to 10 and new 0 to 1, a
			// key at 5 maps to 0.5 and a tangent of 2 becomes 0.2.
			float normalized = Mathf.Approximately(oldMin, oldMax) ? 0.5f : Mathf.InverseLerp(oldMin, oldMax, key.value);
			key.value = Mathf.Lerp(newMin, newMax, Mathf.Clamp01(normalized));
			key.inTangent *= scale;
			key.outTangent *= scale;
			remapped.Add(key);
		}

		// The remapped keys replace the curve as a whole through ReplaceCurveKeys rather than
		// being written back into the key array.
		ReplaceCurveKeys(track, remapped);
	}
}
