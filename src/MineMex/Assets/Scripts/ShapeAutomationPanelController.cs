/*
 * Covers several jobs of the automation panel: parsing effect names, an undo stack of clip
 * snapshots, the preview transport (play, pause, stop, seek) and the confirm or cancel flow for
 * conflict and target-switch modals. It also moves and resizes the panel by pointer. The effect
 * resolvers turn a text token, or a numeric fallback when the token is empty, into an enum value.
 * Undo pushes CloneClips copies of the player's clip list and later restores a popped copy, with a
 * suppress flag so the restore never records itself. Seeking clamps a time to the current clip's
 * duration, sets the player time and restarts a realtime visual clock that Play, Pause and the
 * clock queries read back. The pointer handlers share dragOffset and panelDragActive across down,
 * drag and up, so only a press that starts on the drag handle moves the panel.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Resolves a face effect from text, with a numeric fallback. Order matters: an empty
    /// normalized token uses the number, then the raw text is tried as an enum name (Enum.TryParse
    /// also accepts numeric text), and only then the alias table. An unknown word returns false
    /// with mode set to Off, so callers can tell a real Off from a failed lookup.
    /// </summary>
    private static bool TryResolveFaceEffect(string value, float numericValue, out FaceColorEffectMode mode)
    {
        string normalized = NormalizeToken(value);
        if (normalized == string.Empty)
        {
            // With an empty token the number picks the mode by index: 4.6 rounds to 5, 25 clamps
            // to 17, and -3 clamps to 0.
            mode = (FaceColorEffectMode)Mathf.Clamp(Mathf.RoundToInt(numericValue), 0, 17);
            return true;
        }

        // The raw value is parsed here, not the normalized token. Exact enum names therefore match
        // case-insensitively even if normalization would have changed them.
        if (System.Enum.TryParse(value, true, out mode))
        {
            return true;
        }

        // The aliases below are matched against the normalized token, and most effects list both
        // underscore and run-together spellings.
        switch (normalized)
        {
            case "off": mode = FaceColorEffectMode.Off; return true;
            case "hueorbit":
            case "hue_orbit": mode = FaceColorEffectMode.HueOrbit; return true;
            case "strobe":
            case "solidstrobe":
            case "solid_strobe": mode = FaceColorEffectMode.SolidStrobe; return true;
            case "pastel":
            case "pastelgradient":
            case "pastel_gradient": mode = FaceColorEffectMode.PastelGradient; return true;
            case "prismatic":
            case "prismaticwash":
            case "prismatic_wash": mode = FaceColorEffectMode.PrismaticWash; return true;
            case "ramp":
            case "colorramp":
            case "color_ramp": mode = FaceColorEffectMode.ColorRamp; return true;
            case "palette":
            case "facepalette":
            case "face_palette": mode = FaceColorEffectMode.FacePalette; return true;
            case "iridescent": mode = FaceColorEffectMode.Iridescent; return true;
            // These iris spellings share the Iridescent mode with the plain "iridescent" case
            // above.
            case "angulariris":
            case "angular_iris":
            case "iris":
                mode = FaceColorEffectMode.Iridescent;
                return true;
            case "contour":
            case "contourbands":
            case "depthbands":
            case "depth_bands":
            case "contour_bands": mode = FaceColorEffectMode.ContourBands; return true;
            case "hologram":
            case "hologramscanlines":
            case "hologram_scanlines": mode = FaceColorEffectMode.HologramScanlines; return true;
            case "heatmap": mode = FaceColorEffectMode.Heatmap; return true;
            case "metal":
            case "liquidmetal":
            case "liquid_metal": mode = FaceColorEffectMode.LiquidMetal; return true;
            case "glass":
            case "glassgel":
            case "glass_gel": mode = FaceColorEffectMode.GlassGel; return true;
            case "moire":
            case "moireripple":
            case "moire_ripple": mode = FaceColorEffectMode.MoireRipple; return true;
            case "starfield":
            case "starfieldshimmer":
            case "starfield_shimmer": mode = FaceColorEffectMode.StarfieldShimmer; return true;
            case "cellular":
            case "voronoi":
            case "cellglow":
            case "cell_glow":
            case "cellularvoronoi":
            case "cellular_voronoi": mode = FaceColorEffectMode.CellularVoronoi; return true;
            case "checker":
            case "checkergrid":
            case "checker_grid": mode = FaceColorEffectMode.CheckerGrid; return true;
            case "filament":
            // "spectral" and "filament" resolve to SpectralFilament here and in the edge resolver,
            // so one word gives matching face and edge looks.
            case "spectral":
            case "spectralfilament":
            case "spectral_filament": mode = FaceColorEffectMode.SpectralFilament; return true;
            default: mode = FaceColorEffectMode.Off; return false;
        }
    }

    /// <summary>
    /// Works the same way as the face resolver: an empty token uses the clamped number (0 to 17),
    /// then an enum name, then an alias. It returns false with Off on no match.
    /// </summary>
    private static bool TryResolveEdgeEffect(string value, float numericValue, out EdgeColorEffectMode mode)
    {
        string normalized = NormalizeToken(value);
        if (normalized == string.Empty)
        {
            mode = (EdgeColorEffectMode)Mathf.Clamp(Mathf.RoundToInt(numericValue), 0, 17);
            return true;
        }

        if (System.Enum.TryParse(value, true, out mode))
        {
            return true;
        }

        switch (normalized)
        {
            case "off": mode = EdgeColorEffectMode.Off; return true;
            case "pulse":
            case "solidstrobe":
            case "solid_strobe": mode = EdgeColorEffectMode.SolidStrobe; return true;
            // A wide group of prism, strobe-chase and edge-chase spellings all collapse to
            // PrismaticStrobe.
            case "prism":
            case "prismatic":
            case "prismaticstrobe":
            case "prismatic_strobe":
            case "prismstrobe":
            case "prism_strobe":
            case "strobechase":
            case "strobe_chase":
            case "edgechase":
            case "edge_chase": mode = EdgeColorEffectMode.PrismaticStrobe; return true;
            case "rainbow":
            // Here "spectrum" means RainbowEdges. The vertex resolver maps the same word to Spark,
            // so aliases are not shared across the three resolvers.
            case "spectrum":
            case "rainbowedges":
            case "rainbow_edges": mode = EdgeColorEffectMode.RainbowEdges; return true;
            case "electric":
            case "electricity":
            case "electricarc":
            case "electric_arc":
            // A bare "arc" counts as Electric.
            case "arc": mode = EdgeColorEffectMode.Electric; return true;
            case "plasma":
            case "plasmaflow":
            case "plasma_flow": mode = EdgeColorEffectMode.Plasma; return true;
            case "fire": mode = EdgeColorEffectMode.Fire; return true;
            case "flow":
            case "flowdashes":
            case "flow_dashes": mode = EdgeColorEffectMode.FlowDashes; return true;
            case "neon":
            case "neontube":
            case "neon_tube": mode = EdgeColorEffectMode.NeonTube; return true;
            case "energy":
            case "energybeam":
            case "energy_beam": mode = EdgeColorEffectMode.EnergyBeam; return true;
            case "lightning":
            case "lightningbranches":
            case "lightning_branches": mode = EdgeColorEffectMode.LightningBranches; return true;
            case "comet":
            case "comettrails":
            case "comet_trails": mode = EdgeColorEffectMode.CometTrails; return true;
            case "dotted":
            case "dottedchase":
            case "dotted_chase": mode = EdgeColorEffectMode.DottedChase; return true;
            case "circuit":
            case "circuitpulse":
            case "circuit_pulse": mode = EdgeColorEffectMode.CircuitPulse; return true;
            case "braid":
            case "braided":
            case "braidedrope":
            case "braided_rope": mode = EdgeColorEffectMode.BraidedRope; return true;
            // "glass" gives GlassFiber here, while the face resolver maps it to GlassGel.
            case "glass":
            case "glassfiber":
            case "glass_fiber": mode = EdgeColorEffectMode.GlassFiber; return true;
            case "embers":
            case "ember":
            case "embersparks":
            case "ember_sparks": mode = EdgeColorEffectMode.EmberSparks; return true;
            case "filament":
            case "spectral":
            case "spectralfilament":
            case "spectral_filament": mode = EdgeColorEffectMode.SpectralFilament; return true;
            default: mode = EdgeColorEffectMode.Off; return false;
        }
    }

    /// <summary>
    /// Resolves vertex effects with the same three stages. The numeric fallback is clamped to 0 to
    /// 10 rather than 0 to 17, so vertex indices have their own range.
    /// </summary>
    private static bool TryResolveVertexEffect(string value, float numericValue, out VertexEffectMode mode)
    {
        string normalized = NormalizeToken(value);
        if (normalized == string.Empty)
        {
            mode = (VertexEffectMode)Mathf.Clamp(Mathf.RoundToInt(numericValue), 0, 10);
            return true;
        }

        if (System.Enum.TryParse(value, true, out mode))
        {
            return true;
        }

        switch (normalized)
        {
            case "off": mode = VertexEffectMode.Off; return true;
            case "glow": mode = VertexEffectMode.Glow; return true;
            case "pulse":
            case "glowpulse":
            case "glow_pulse": mode = VertexEffectMode.Pulse; return true;
            case "spark":
            case "sparkle":
            // In the vertex table "spectrum" selects Spark, unlike the edge table.
            case "spectrum":
            case "spectrumnodes":
            case "spectrum_nodes": mode = VertexEffectMode.Spark; return true;
            case "halo":
            case "halos":
            // Depth-node spellings land on Halo rather than a mode of their own.
            case "depth":
            case "depthnodes":
            case "depth_nodes": mode = VertexEffectMode.Halo; return true;
            case "orbit": mode = VertexEffectMode.Orbit; return true;
            case "beacon":
            case "blink":
            case "beaconblink":
            case "beacon_blink": mode = VertexEffectMode.BeaconBlink; return true;
            case "trail":
            case "trails":
            case "tracer":
            case "tracers": mode = VertexEffectMode.Trail; return true;
            case "comet":
            case "cometparticles":
            case "comet_particles": mode = VertexEffectMode.CometParticles; return true;
            case "burst": mode = VertexEffectMode.Burst; return true;
            case "constellation":
            case "constellationpins":
            case "constellation_pins": mode = VertexEffectMode.ConstellationPins; return true;
            default: mode = VertexEffectMode.Off; return false;
        }
    }

    /// <summary>
    /// Prepares text for the readout. Null or blank input becomes empty, surrounding whitespace is
    /// removed, and anything longer than 180 characters keeps its first 180 plus "...". A
    /// 200-character string therefore shows 183 characters.
    /// </summary>
    private static string TrimForReadout(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        value = value.Trim();
        return value.Length > 180 ? value.Substring(0, 180) + "..." : value;
    }

    /// <summary>
    /// Voice undo has no stack of its own; it uses the shared automation undo stack.
    /// </summary>
    public void UndoLastVoiceCommand()
    {
        UndoLastAutomationChange();
    }

    /// <summary>
    /// Restores the most recent clip snapshot, or only reports when the stack is empty.
    /// </summary>
    public void UndoLastAutomationChange()
    {
        if (!CanUndoAutomationChange())
        {
            UpdateReadout("Nothing to undo in automation.");
            return;
        }

        List<ShapeAutomationClip> snapshot = automationUndoSnapshots.Pop();
        // The suppress flag makes RecordAutomationUndoState return early, so any recording
        // triggered while clips are restored cannot push the state being undone back onto the
        // stack.
        suppressAutomationUndoCapture = true;
        try
        {
            RestoreClips(snapshot);
        }
        finally
        {
            // Resetting in finally keeps undo capture from staying disabled if RestoreClips
            // throws. Clearing the curve flag lets the next curve drag take a fresh snapshot.
            suppressAutomationUndoCapture = false;
            curveEditUndoSnapshotActive = false;
        }

        UpdateReadout("Automation change undone.");
    }

    public bool CanUndoAutomationChange()
    {
        return automationUndoSnapshots.Count > 0;
    }

    /// <summary>
    /// Call this before an edit so the pre-edit clips can be restored. It does nothing while a
    /// restore is running or when there is no player.
    /// </summary>
    public void RecordAutomationUndoState()
    {
        if (suppressAutomationUndoCapture || automationPlayer == null)
        {
            return;
        }

        automationUndoSnapshots.Push(CloneClips(automationPlayer.clips));
        // The cap is at least 1, so a configured maximum of 0 or less still keeps one snapshot.
        int maxSnapshots = Mathf.Max(1, maxAutomationUndoSnapshots);
        // Trimming repeats until the count fits; with a cap of 3 and 4 entries, one trim brings it
        // to 3. The loop relies on TrimOldestAutomationUndoSnapshot lowering the count each call.
        while (automationUndoSnapshots.Count > maxSnapshots)
        {
            TrimOldestAutomationUndoSnapshot();
        }

        UpdateAutomationUndoButton();
    }

    /// <summary>
    /// Takes at most one snapshot per curve-editing gesture, so a drag that changes a curve many
    /// times undoes as one step.
    /// </summary>
    private void RecordAutomationCurveUndoState()
    {
        if (curveEditUndoSnapshotActive)
        {
            return;
        }

        RecordAutomationUndoState();
        // The flag is set even if RecordAutomationUndoState returned early, so it stays set until
        // EndCurveEditGesture or an undo clears it.
        curveEditUndoSnapshotActive = true;
    }

    /// <summary>
    /// Re-arms curve snapshotting; the next curve change after this records a new undo entry.
    /// </summary>
    public void EndCurveEditGesture()
    {
        curveEditUndoSnapshotActive = false;
    }

    /// <summary>
    /// Seeks to the typed preview time and then starts the player. A failed seek leaves the player
    /// paused and only reports why.
    /// </summary>
    public void Play()
    {
        if (automationPlayer == null)
        {
            UpdateReadout("Automation player unavailable.");
            return;
        }

        // When the preview time field gives no value, the start falls back to the player's current
        // position folded into the clip cycle.
        float startTime = ReadFloat(previewTimeInput, ResolveCurrentPreviewSequenceSeconds());
        string reason;
        // The seek runs without a readout so its message can be joined to the "playing from" text
        // below.
        if (!TrySeekPreviewTime(startTime, false, out reason))
        {
            automationPlayer.Pause();
            UpdatePreviewTransportUi(true, false);
            UpdateReadout(reason);
            return;
        }
        // Restarts the visual clock at the moment playback begins, after the seek work, so the
        // realtime origin matches the player start.
        BeginPreviewTransportVisualClock(startTime);

        previewTransportVisualClockRunning = true;
        automationPlayer.Play();
        UpdatePreviewTransportUi(true, false, startTime);
        UpdateReadout("Automation preview playing from " + FormatSeconds(ResolveCurrentPreviewSequenceSeconds()) + ". " + reason);
    }

    public void Pause()
    {
        // The live position is read before pausing, so the value shown matches where playback
        // actually was.
        float pausedAt = ResolveLiveTransportSeconds();
        previewTransportVisualTimeSeconds = pausedAt;
        previewTransportVisualClockRunning = false;
        automationPlayer?.Pause();
        if (automationPlayer != null)
        {
            // The player is set to the same time as the visual clock, so a later Play or clock
            // query starts from one agreed position.
            automationPlayer.SetPlaybackTime(pausedAt, false);
        }
        UpdatePreviewTransportUi(true, false, pausedAt);
        UpdateReadout("Automation preview paused at " + FormatSeconds(pausedAt) + ".");
    }

    public void Stop()
    {
        if (automationPlayer != null)
        {
            // After stopping, evaluating at time zero applies the clip's starting values.
            automationPlayer.Stop(true);
            automationPlayer.EvaluateAt(0f, null);
        }
        previewTransportVisualClockRunning = false;
        // The text field, the playhead and the visual clock are all reset to zero, so the next
        // Play with an unchanged field starts at 0.
        SyncPreviewTimeInput(0f);
        UpdatePreviewPlayhead(0f, false);
        BeginPreviewTransportVisualClock(0f);
        UpdateReadout("Automation preview stopped at 0s.");
    }

    /// <summary>
    /// Applies the change that raised the conflict warning, using the parameters saved when it was
    /// deferred.
    /// </summary>
    public void ConfirmPendingConflict()
    {
        if (!pendingConflict)
        {
            HideConflictModal();
            UpdateReadout("No pending automation conflict.");
            return;
        }

        string result;
        bool addedTrack = TryAddTrackForTarget(
            pendingConflictRuntimeId,
            pendingConflictParameterId,
            pendingConflictMinValue,
            pendingConflictMaxValue,
            pendingConflictDurationSeconds,
            pendingConflictCurvePreset,
            out result);

        // Conflicting tracks for the same parameter are disabled only when the new track was
        // added. A failed add leaves existing tracks untouched and reports the add's message.
        int disabledCount = addedTrack ? DisableConflictingTracksForParameter(currentClip, pendingConflictParameterId) : 0;
        // Pending state is cleared only after its values were passed on above; clearing first
        // would lose the target and curve settings.
        ClearPendingConflict();
        HideConflictModal();
        if (addedTrack && disabledCount > 0)
        {
            // Pluralizes the count, e.g. 1 gives "track" and 3 gives "tracks".
            result = string.Format("{0} Disabled {1} conflicting automation track{2} so the newest action wins.", result, disabledCount, disabledCount == 1 ? string.Empty : "s");
        }
        UpdateReadout(result);
    }

    public void CancelPendingConflict()
    {
        ClearPendingConflict();
        HideConflictModal();
        UpdateReadout("Automation change canceled.");
    }

    /// <summary>
    /// Flips the warning preference and stores it in PlayerPrefs as 1 or 0, so it lasts across
    /// sessions. Save writes it right away.
    /// </summary>
    public void ToggleSuppressConflictWarnings()
    {
        suppressConflictWarnings = !suppressConflictWarnings;
        PlayerPrefs.SetInt(SuppressConflictWarningsKey, suppressConflictWarnings ? 1 : 0);
        PlayerPrefs.Save();
        UpdateConflictDontShowLabel();
    }

    /// <summary>
    /// Switches editing to the object chosen while the target-change prompt was shown. -1 in the
    /// pending id means no switch is waiting.
    /// </summary>
    public void ConfirmTargetChange()
    {
        if (geometryManager == null || automationPlayer == null || pendingTargetChangeSelectionRuntimeId == -1)
        {
            HideTargetChangeModal();
            UpdateReadout(automationPlayer == null ? "Automation player unavailable." : "No pending target switch.");
            return;
        }

        int runtimeId = pendingTargetChangeSelectionRuntimeId;
        Shape4D.Shape4DType _;
        // The object may have gone away while the modal was open. In that case the pending switch
        // and the remembered kept id are both dropped.
        if (!geometryManager.TryGetAutomationTargetShape(runtimeId, out _))
        {
            ClearPendingTargetChange(clearLastKept: true);
            HideTargetChangeModal();
            UpdateReadout(string.Format("Selected object {0} is no longer available.", runtimeId));
            return;
        }

        // EnsureClip finds this object's existing clip or creates one with the duration from the
        // field, and stores it as currentClip.
        currentClip = EnsureClip(runtimeId, ReadDuration());
        if (currentClip == null)
        {
            HideTargetChangeModal();
            UpdateReadout("Automation target switch failed.");
            return;
        }

        // Keeps the old track index where possible: index 5 on a clip with 3 tracks becomes 2.
        // With no tracks it becomes -1.
        selectedTrackIndex = HasTracks() ? Mathf.Clamp(selectedTrackIndex, 0, currentClip.tracks.Count - 1) : -1;
        ResetCurveSelection();
        ClearPendingTargetChange(clearLastKept: true);
        HideTargetChangeModal();
        UpdateReadout(string.Format("Automation target switched to object {0}.", runtimeId));
    }

    /// <summary>
    /// Declines the switch and keeps editing the current clip.
    /// </summary>
    public void KeepCurrentAutomationTarget()
    {
        int currentRuntimeId = currentClip != null ? currentClip.objectRuntimeId : -1;
        // The declined object's id is stored before pending state is cleared. clearLastKept false
        // then keeps that stored id.
        lastKeptTargetChangeSelectionRuntimeId = pendingTargetChangeSelectionRuntimeId;
        ClearPendingTargetChange(clearLastKept: false);
        HideTargetChangeModal();
        UpdateReadout(currentRuntimeId != -1
            ? string.Format("Kept editing automation target object {0}.", currentRuntimeId)
            : "Kept current automation target.");
    }

    /// <summary>
    /// Same persistence pattern as the conflict warning toggle, under its own PlayerPrefs key.
    /// </summary>
    public void ToggleSuppressTargetChangeWarnings()
    {
        suppressTargetChangeWarnings = !suppressTargetChangeWarnings;
        PlayerPrefs.SetInt(SuppressTargetChangeWarningsKey, suppressTargetChangeWarnings ? 1 : 0);
        PlayerPrefs.Save();
        UpdateTargetChangeDontShowLabel();
    }

    public void ResetPosition()
    {
        if (panelRoot != null)
        {
            // Position and scale return to the stored defaults, so a zoom applied through
            // SetPanelScale is also undone.
            panelRoot.anchoredPosition = defaultAnchoredPosition;
            panelRoot.localScale = defaultLocalScale;
        }

        UpdateReadout("Automation panel position and size reset.");
    }

    /// <summary>
    /// Records the pointer and scale at the start of a resize; ResizePanel measures every later
    /// move from these.
    /// </summary>
    public void BeginResizePanel(PointerEventData eventData)
    {
        if (panelRoot == null || eventData == null)
        {
            return;
        }

        resizeStartScreenPosition = eventData.position;
        resizeStartLocalScale = panelRoot.localScale;
    }

    public void ResizePanel(PointerEventData eventData)
    {
        if (panelRoot == null || eventData == null)
        {
            return;
        }

        Vector2 offset = eventData.position - resizeStartScreenPosition;
        // Dragging right or down grows the panel and dragging left or up shrinks it, because
        // screen y increases upward. With 400 pixels per scale step, moving 100 right and 100 down
        // gives (100 - -100) / 400 = 0.5. The divisor is at least 1 pixel.
        float grow = (offset.x - offset.y) / Mathf.Max(1f, panelResizePixelsPerScale);
        float defaultBase = Mathf.Approximately(defaultLocalScale.x, 0f) ? 1f : defaultLocalScale.x;
        // The start scale is expressed relative to the default scale, so growth adds to the same
        // multiplier that SetPanelScale expects. With default 1 and start 1.2, that drag gives
        // 1.7.
        float resizeBase = Mathf.Approximately(defaultBase, 0f) ? 1f : resizeStartLocalScale.x / defaultBase;
        SetPanelScale(resizeBase + grow, false);
    }

    public void EndResizePanel()
    {
        UpdateReadout(string.Format("Automation panel size {0:0.##}x.", ResolvePanelScale()));
    }

    /// <summary>
    /// Nudges the current multiplier by delta, e.g. 1.0 + 0.25 = 1.25 within the clamp, and reports
    /// the result.
    /// </summary>
    public void ResizePanelBy(float delta)
    {
        SetPanelScale(ResolvePanelScale() + delta, true);
    }

    public void SetPanelScaleFromUi(float scale)
    {
        SetPanelScale(scale, false);
    }

    /// <summary>
    /// The scale is a multiplier of defaultLocalScale, not an absolute localScale.
    /// </summary>
    private void SetPanelScale(float scale, bool updateReadout)
    {
        if (panelRoot == null)
        {
            return;
        }

        // The lower bound is never below 0.1, and the upper bound falls back to the minimum if the
        // maximum is smaller. With min 0.5 and max 2, a request of 2.4 gives 2 and 0.05 gives 0.5.
        float clampedScale = Mathf.Clamp(scale, Mathf.Max(0.1f, minPanelScale), Mathf.Max(minPanelScale, maxPanelScale));
        panelRoot.localScale = defaultLocalScale * clampedScale;
        if (updateReadout)
        {
            UpdateReadout(string.Format("Automation panel size {0:0.##}x.", clampedScale));
        }
    }

    /// <summary>
    /// Reads the multiplier back from the x axis only, returning 1 when there is no panel or the
    /// default x is about zero, which would make the division meaningless.
    /// </summary>
    private float ResolvePanelScale()
    {
        if (panelRoot == null || Mathf.Approximately(defaultLocalScale.x, 0f))
        {
            return 1f;
        }

        return panelRoot.localScale.x / defaultLocalScale.x;
    }

    /// <summary>
    /// Sorts each press into one of three kinds: a press on a child control, a press on the panel
    /// body, or a press on the drag handle. Only the handle case starts a panel drag.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        panelDragActive = false;
        // For child controls the frame is marked through UiInputGate but the event is not used, so
        // buttons, scroll views, the curve editor and the scrubber still get the press.
        if (IsChildControlPointerEvent(eventData))
        {
            UiInputGate.ConsumeCurrentFrame();
            return;
        }

        // A press on the panel body that is not on the handle is used here and goes no further.
        if (!IsPanelDragHandlePointerEvent(eventData))
        {
            UiInputGate.ConsumeCurrentFrame();
            eventData?.Use();
            return;
        }

        ConsumeAutomationPointerEvent(eventData);
        if (panelRoot == null || panelRoot.parent == null || eventData == null)
        {
            return;
        }

        RectTransform parent = panelRoot.parent as RectTransform;
        if (parent == null)
        {
            return;
        }

        Vector2 localPoint;
        // The screen point is turned into the parent's local space with the press camera, since
        // anchoredPosition is measured in that space.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, eventData.position, eventData.pressEventCamera, out localPoint);
        BeginMovePanelFromParentLocalPoint(localPoint);
        panelDragActive = true;
    }

    /// <summary>
    /// Moves the panel only when OnPointerDown started a handle drag. Other drags are left to child
    /// controls after marking the frame.
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {
        if (!panelDragActive)
        {
            if (IsChildControlPointerEvent(eventData))
            {
                UiInputGate.ConsumeCurrentFrame();
            }
            return;
        }

        ConsumeAutomationPointerEvent(eventData);
        if (panelRoot == null || panelRoot.parent == null || eventData == null)
        {
            return;
        }

        RectTransform parent = panelRoot.parent as RectTransform;
        if (parent == null)
        {
            return;
        }

        Vector2 localPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, eventData.position, eventData.pressEventCamera, out localPoint);
        MovePanelFromParentLocalPoint(localPoint);
    }

    /// <summary>
    /// Ends any panel drag; the flag is cleared in both branches so the next press starts clean.
    /// </summary>
    public void OnPointerUp(PointerEventData eventData)
    {
        if (panelDragActive)
        {
            ConsumeAutomationPointerEvent(eventData);
        }
        else
        {
            UiInputGate.ConsumeCurrentFrame();
        }
        panelDragActive = false;
    }

    private static void ConsumeAutomationPointerEvent(PointerEventData eventData)
    {
        UiInputGate.ConsumeCurrentFrame();
        eventData?.Use();
    }

    /// <summary>
    /// Returns true when the pressed object is inside the panel and sits under something that
    /// handles its own input: a Selectable inside the panel, a scroll view, a scrollbar, the curve
    /// editor or the timeline scrubber.
    /// </summary>
    private bool IsChildControlPointerEvent(PointerEventData eventData)
    {
        if (eventData == null || panelRoot == null)
        {
            return false;
        }

        GameObject target = ResolvePointerTarget(eventData);
        if (target == null)
        {
            return false;
        }

        // Unity's IsChildOf also counts the transform itself, so a press on panelRoot alone passes
        // this check and is then judged by the component lookups below.
        if (!target.transform.IsChildOf(panelRoot))
        {
            return false;
        }

        Selectable selectable = target.GetComponentInParent<Selectable>();
        if (selectable != null && selectable.transform.IsChildOf(panelRoot))
        {
            return true;
        }

        return target.GetComponentInParent<ScrollRect>() != null ||
               target.GetComponentInParent<Scrollbar>() != null ||
               target.GetComponentInParent<ShapeAutomationCurveEditorView>() != null ||
               target.GetComponentInParent<ShapeAutomationTimelineScrubberView>() != null;
    }

    /// <summary>
    /// A press counts as on the handle if the hit object lies under dragHandle, or failing that if
    /// the pointer position falls inside the handle's rectangle. The second test catches hits on
    /// graphics that are not parented to the handle.
    /// </summary>
    private bool IsPanelDragHandlePointerEvent(PointerEventData eventData)
    {
        if (eventData == null || dragHandle == null)
        {
            return false;
        }

        GameObject target = ResolvePointerTarget(eventData);
        if (target != null && target.transform.IsChildOf(dragHandle))
        {
            return true;
        }

        return RectTransformUtility.RectangleContainsScreenPoint(dragHandle, eventData.position, eventData.pressEventCamera);
    }

    /// <summary>
    /// Prefers the object that received the original press, so a drag keeps the same target even
    /// after the pointer moves over something else.
    /// </summary>
    private static GameObject ResolvePointerTarget(PointerEventData eventData)
    {
        if (eventData == null)
        {
            return null;
        }

        if (eventData.pointerPressRaycast.gameObject != null)
        {
            return eventData.pointerPressRaycast.gameObject;
        }

        return eventData.pointerCurrentRaycast.gameObject;
    }

    /// <summary>
    /// Stores the gap between the panel and the grab point so the panel does not jump to the
    /// pointer. Panel at (100,50) grabbed at (120,60) gives an offset of (-20,-10).
    /// </summary>
    public void BeginMovePanelFromParentLocalPoint(Vector2 localPoint)
    {
        if (panelRoot == null)
        {
            return;
        }

        dragOffset = panelRoot.anchoredPosition - localPoint;
    }

    public void MovePanelFromParentLocalPoint(Vector2 localPoint)
    {
        if (panelRoot == null)
        {
            return;
        }

        // With the offset above, moving the pointer to (200,100) places the panel at (180,90),
        // keeping the grab point under the pointer.
        panelRoot.anchoredPosition = localPoint + dragOffset;
    }

    /// <summary>
    /// Returns the clip for runtimeId: the current clip if it matches, then a linear search of the
    /// player's clips, else a new clip with durationSeconds. Every path that finds or creates a
    /// clip also makes it currentClip.
    /// </summary>
    private ShapeAutomationClip EnsureClip(int runtimeId, float durationSeconds)
    {
        if (automationPlayer == null)
        {
            return null;
        }

        if (currentClip != null && currentClip.objectRuntimeId == runtimeId)
        {
            return currentClip;
        }

        if (automationPlayer.clips != null)
        {
            for (int i = 0; i < automationPlayer.clips.Count; i++)
            {
                ShapeAutomationClip clip = automationPlayer.clips[i];
                if (clip != null && clip.objectRuntimeId == runtimeId)
                {
                    currentClip = clip;
                    return currentClip;
                }
            }
        }

        currentClip = automationPlayer.CreateClip(runtimeId, durationSeconds);
        return currentClip;
    }

    /// <summary>
    /// Prefers the object of the clip being edited while the geometry manager still resolves it.
    /// Otherwise it falls back to the selected object, or -1 when there is no geometry manager.
    /// </summary>
    private int ResolveAutomationEditTargetRuntimeId()
    {
        Shape4D.Shape4DType _;
        if (geometryManager != null &&
            currentClip != null &&
            currentClip.objectRuntimeId != -1 &&
            geometryManager.TryGetAutomationTargetShape(currentClip.objectRuntimeId, out _))
        {
            return currentClip.objectRuntimeId;
        }

        return geometryManager != null ? geometryManager.GetSelectedAutomationObjectRuntimeId() : -1;
    }

    /// <summary>
    /// Looks up a clip like EnsureClip but without creating one or changing currentClip, and
    /// returns null when nothing matches.
    /// </summary>
    private ShapeAutomationClip FindClip(int runtimeId)
    {
        if (currentClip != null && currentClip.objectRuntimeId == runtimeId)
        {
            return currentClip;
        }

        if (automationPlayer == null || automationPlayer.clips == null)
        {
            return null;
        }

        for (int i = 0; i < automationPlayer.clips.Count; i++)
        {
            ShapeAutomationClip clip = automationPlayer.clips[i];
            if (clip != null && clip.objectRuntimeId == runtimeId)
            {
                return clip;
            }
        }

        return null;
    }

    private float ReadDuration()
    {
        // With no current clip, the fallback duration is 5 seconds.
        return ReadDuration(currentClip != null ? currentClip.durationSeconds : 5f);
    }

    private float ReadDuration(float fallback)
    {
        // Both the fallback and the result are floored at 0.001, so a typed 0 or a negative value
        // becomes 0.001 and later divisions never hit zero.
        return Mathf.Max(0.001f, ReadFloat(durationInput, Mathf.Max(0.001f, fallback)));
    }

    /// <summary>
    /// Moves the preview to a time and applies the clip there, returning whether anything was
    /// applied. If no clip exists yet it first tries to capture the selected object.
    /// </summary>
    public bool TrySeekPreviewTime(float timeSeconds, bool updateReadout, out string reason)
    {
        reason = string.Empty;
        if (automationPlayer == null)
        {
            reason = "Automation player unavailable.";
            return false;
        }

        if (currentClip == null)
        {
            CaptureSelectedObject();
        }

        if (currentClip == null)
        {
            reason = "Capture an object before previewing automation.";
            return false;
        }

        float duration = ResolveCurrentDurationSeconds();
        // The time is clamped to the clip duration: with a duration of 4, a request for 6 seeks to
        // 4 and -1 seeks to 0.
        float clampedTime = Mathf.Clamp(timeSeconds, 0f, duration);
        automationPlayer.SetPlaybackTime(clampedTime, true);
        BeginPreviewTransportVisualClock(clampedTime);
        // After a seek the visual clock runs only if the player is already playing, so seeking
        // while paused keeps the display still.
        previewTransportVisualClockRunning = automationPlayer.IsPlaying;
        // Apply capture is turned on around the evaluation and turned off in finally, so an
        // exception cannot leave it stuck on.
        BeginPreviewApplyCapture(currentClip.objectRuntimeId);
        int applied;
        try
        {
            applied = automationPlayer.EvaluateAt(clampedTime, null);
        }
        finally
        {
            previewApplyCaptureActive = false;
        }

        SyncPreviewTimeInput(clampedTime);
        UpdatePreviewPlayhead(clampedTime, false);
        UpdateTimelineDetail();
        reason = BuildPreviewApplyReadout(clampedTime, applied);
        if (updateReadout)
        {
            UpdateReadout(reason);
        }

        // A seek counts as successful if this evaluation applied values or the previewAppliedCount
        // field is above zero. Play stops early when both are zero.
        return applied > 0 || previewAppliedCount > 0;
    }

    /// <summary>
    /// Maps a position in the visible curve window to timeline time. With the view spanning 0.25 to
    /// 0.75 and an 8 second clip, a visible 0.5 gives timeline 0.5 and a seek to 4 seconds.
    /// </summary>
    public bool TrySeekPreviewVisibleNormalized(float visibleNormalizedTime, bool updateReadout, out string reason)
    {
        NormalizeCurveViewWindow();
        float timelineNormalized = Mathf.Lerp(curveViewStart, curveViewEnd, Mathf.Clamp01(visibleNormalizedTime));
        float duration = currentClip != null ? Mathf.Max(0.001f, currentClip.durationSeconds) : ReadDuration();
        return TrySeekPreviewTime(timelineNormalized * duration, updateReadout, out reason);
    }

    /// <summary>
    /// Reports the preview time, the duration and the playhead's place inside the visible window
    /// for UI drawing.
    /// </summary>
    public void GetPreviewTransportState(out float previewSeconds, out float durationSeconds, out float visibleNormalizedPosition)
    {
        durationSeconds = currentClip != null ? Mathf.Max(0.001f, currentClip.durationSeconds) : ReadDuration();
        // While playing, the live transport time is used; when stopped, the player time folded
        // into the clip cycle is used.
        previewSeconds = previewTransportVisualClockRunning || (automationPlayer != null && automationPlayer.IsPlaying)
            ? ResolveLiveTransportSeconds(durationSeconds)
            : ResolveCurrentPreviewSequenceSeconds(durationSeconds);

        NormalizeCurveViewWindow();
        float timelineNormalized = Mathf.Clamp01(previewSeconds / Mathf.Max(0.001f, durationSeconds));
        // Inverts the window mapping: 6 of 8 seconds is timeline 0.75, which is 1 in a 0.25 to
        // 0.75 view. Times outside the window clamp to 0 or 1.
        visibleNormalizedPosition = Mathf.Clamp01(Mathf.InverseLerp(curveViewStart, curveViewEnd, timelineNormalized));
    }

    /// <summary>
    /// Gives a caller the raw clock and view data to animate the playhead itself. With no clip, the
    /// loop mode defaults to Loop.
    /// </summary>
    public bool TryGetPreviewPlaybackClock(out bool isPlaying, out float rawSeconds, out float durationSeconds, out float viewStart, out float viewEnd, out ShapeAutomationLoopMode loopMode)
    {
        isPlaying = previewTransportVisualClockRunning || (automationPlayer != null && automationPlayer.IsPlaying);
        durationSeconds = currentClip != null ? Mathf.Max(0.001f, currentClip.durationSeconds) : ReadDuration();
        // The raw time source is chosen in order: the player's time while it plays, then the
        // visual clock while it runs, then the player's time, and finally the typed preview time
        // when there is no player.
        rawSeconds = automationPlayer != null && automationPlayer.IsPlaying
            ? automationPlayer.GetPlaybackTimeSeconds()
            : previewTransportVisualClockRunning ? ResolveVisualTransportRawSeconds() : automationPlayer != null ? automationPlayer.GetPlaybackTimeSeconds() : Mathf.Max(0f, ReadFloat(previewTimeInput, 0f));
        loopMode = currentClip != null ? currentClip.loopMode : ShapeAutomationLoopMode.Loop;
        NormalizeCurveViewWindow();
        viewStart = curveViewStart;
        viewEnd = curveViewEnd;
        // durationSeconds is at least 0.001 on every path above, so in practice the result depends
        // on the view window having a positive width.
        return durationSeconds > 0.0001f && viewEnd > viewStart;
    }

    private float ResolveCurrentPreviewSequenceSeconds()
    {
        float duration = currentClip != null ? Mathf.Max(0.001f, currentClip.durationSeconds) : ReadDuration();
        return ResolveCurrentPreviewSequenceSeconds(duration);
    }

    private float ResolveCurrentPreviewSequenceSeconds(float duration)
    {
        float playbackTime = automationPlayer != null ? automationPlayer.GetPlaybackTimeSeconds() : ReadFloat(previewTimeInput, 0f);
        return ResolveSequenceSeconds(playbackTime, duration);
    }

    /// <summary>
    /// Folds a raw playback time into one clip cycle according to the loop mode. With a duration of
    /// 4 and time 5: Loop gives 1, PingPong gives 3, Hold gives 4, and any other mode also gives 4.
    /// Negative times count as 0, and with no clip the time is simply clamped.
    /// </summary>
    private float ResolveSequenceSeconds(float playbackTime, float duration)
    {
        float safeDuration = Mathf.Max(0.001f, duration);
        if (currentClip != null)
        {
            float nonNegativeTime = Mathf.Max(0f, playbackTime);
            float cycleTime;
            switch (currentClip.loopMode)
            {
                case ShapeAutomationLoopMode.Loop:
                    cycleTime = Mathf.Repeat(nonNegativeTime, safeDuration);
                    break;
                case ShapeAutomationLoopMode.PingPong:
                    cycleTime = Mathf.PingPong(nonNegativeTime, safeDuration);
                    break;
                case ShapeAutomationLoopMode.Hold:
                    cycleTime = Mathf.Clamp(nonNegativeTime, 0f, safeDuration);
                    break;
                default:
                    cycleTime = nonNegativeTime >= safeDuration ? safeDuration : Mathf.Clamp(nonNegativeTime, 0f, safeDuration);
                    break;
            }

            return cycleTime;
        }

        return Mathf.Clamp(playbackTime, 0f, safeDuration);
    }

    private void SyncPreviewTimeInput(float seconds)
    {
        if (previewTimeInput != null)
        {
            // Writing without notify keeps the field's change handlers from firing on this update.
            // The invariant "0.###" format turns 1.23456 into "1.235" and 2 into "2" in every
            // locale.
            previewTimeInput.SetTextWithoutNotify(Mathf.Max(0f, seconds).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Sets the visual clock's starting time and realtime origin; the running flag is left to each
    /// caller. Negative times start at 0.
    /// </summary>
    private void BeginPreviewTransportVisualClock(float seconds)
    {
        previewTransportVisualTimeSeconds = Mathf.Max(0f, seconds);
        previewTransportVisualStartRealtime = Time.realtimeSinceStartupAsDouble;
    }
}
