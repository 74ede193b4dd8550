/*
 * Records the rotations a player applies during a challenge as time-stamped steps, saves them as
 * JSON under the persistent data path, and plays them back on a controller. While enabled it
 * listens to the rotation input and the challenge manager. A challenge start begins a recording
 * when recordOnChallengeStart is set, each applied rotation appends a step, and a win or failure
 * ends the recording and may write it to disk. Playback resets the controller and applies each
 * step once its recorded time has elapsed, optionally switching player input off and restoring its
 * prior state afterwards. LastReplay is the one buffer that recording, loading and playback all
 * read or replace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// One recorded rotation: seconds since recording began, measured in unscaled time, plus the plane
/// and angle that playback passes back to the controller.
/// </summary>
[Serializable]
public class ReplayStep
{
    public float time;
    public RotationPlane4D plane;
    public float angle;
}

[Serializable]
public class ChallengeReplayData
{
    public string version = "1";
    public int seed;
    public ChallengeDifficulty difficulty;
    public bool won;
    public float finalScore;
    public List<ReplayStep> steps = new List<ReplayStep>();
}

public class ChallengeReplayRecorder : MonoBehaviour
{
    [Header("References")]
    public RotationPlaneInput rotationInput;
    public Rotatable4DController playbackController;
    public TesseractChallengeManager challengeManager;

    [Header("Behavior")]
    public bool recordOnChallengeStart = true;
    public bool saveOnChallengeEnd = true;
    public bool disableInputDuringPlayback = true;
    public string replayDirectoryName = "replays";
    public string latestReplayFilename = "latest_replay.json";

    /// <summary>
    /// Unscaled time at BeginRecording. Step times are offsets from it, so changing Time.timeScale
    /// does not stretch or shrink them.
    /// </summary>
    private float recordStartedAt;
    /// <summary>
    /// True only while this component has switched input off for playback. RestorePlaybackInput
    /// checks it, so input is put back once and is never changed when playback did not disable it.
    /// </summary>
    private bool playbackInputDisabled;
    private bool playbackPreviousInputState;

    public ChallengeReplayData LastReplay { get; private set; }
    public bool IsRecording { get; private set; }
    public bool IsPlayingBack { get; private set; }

    /// <summary>
    /// Subscriptions are paired with OnDisable. References assigned after enabling are not
    /// subscribed until the component is enabled again.
    /// </summary>
    private void OnEnable()
    {
        if (rotationInput != null)
        {
            rotationInput.RotationInputApplied += OnRotationInputApplied;
        }

        if (challengeManager != null)
        {
            challengeManager.ChallengeStarted += OnChallengeStarted;
            challengeManager.ChallengeWon += OnChallengeWon;
            challengeManager.ChallengeFailed += OnChallengeFailed;
        }
    }

    private void OnDisable()
    {
        if (rotationInput != null)
        {
            rotationInput.RotationInputApplied -= OnRotationInputApplied;
        }

        if (challengeManager != null)
        {
            challengeManager.ChallengeStarted -= OnChallengeStarted;
            challengeManager.ChallengeWon -= OnChallengeWon;
            challengeManager.ChallengeFailed -= OnChallengeFailed;
        }
    }

    /// <summary>
    /// Destroying the object stops the playback coroutine before it can restore input itself, so
    /// input is restored here instead.
    /// </summary>
    private void OnDestroy()
    {
        RestorePlaybackInput();
    }

    /// <summary>
    /// Replaces any previous LastReplay, including one loaded from disk or not yet saved. Without a
    /// challenge manager, seed and difficulty keep their defaults.
    /// </summary>
    public void BeginRecording()
    {
        LastReplay = new ChallengeReplayData();
        if (challengeManager != null)
        {
            LastReplay.seed = challengeManager.ActiveSeed;
            LastReplay.difficulty = challengeManager.difficulty;
        }

        recordStartedAt = Time.unscaledTime;
        IsRecording = true;
    }

    /// <summary>
    /// Does nothing when no recording is running, so a second end event cannot overwrite the result
    /// or save again.
    /// </summary>
    public void EndRecording(bool won, float finalScore)
    {
        if (!IsRecording || LastReplay == null)
        {
            return;
        }

        LastReplay.won = won;
        LastReplay.finalScore = finalScore;
        IsRecording = false;

        if (saveOnChallengeEnd)
        {
            SaveLastReplay();
        }
    }

    /// <summary>
    /// A step is stored only while recording. With no explicit time it uses elapsed unscaled
    /// seconds: recording started at 10.0 and a step at 12.5 gives time 2.5.
    /// </summary>
    public void RecordStep(RotationPlane4D plane, float angle, float? explicitTime = null)
    {
        if (!IsRecording || LastReplay == null)
        {
            return;
        }

        LastReplay.steps.Add(new ReplayStep
        {
            time = explicitTime ?? (Time.unscaledTime - recordStartedAt),
            plane = plane,
            angle = angle
        });
    }

    /// <summary>
    /// Writes the same JSON twice: to a file named from the UTC time to the second, and to the
    /// fixed latest file that LoadLatestReplay reads. Two saves in the same second share one name,
    /// so the later one replaces the earlier. Returns the timestamped path, or null when there is
    /// nothing to save.
    /// </summary>
    public string SaveLastReplay()
    {
        if (LastReplay == null)
        {
            return null;
        }

        string directory = GetReplayDirectoryPath();
        Directory.CreateDirectory(directory);

        string json = JsonUtility.ToJson(LastReplay, true);
        string timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        string fileName = $"replay_{timestamp}.json";
        string fullPath = Path.Combine(directory, fileName);

        File.WriteAllText(fullPath, json);
        File.WriteAllText(Path.Combine(directory, latestReplayFilename), json);
        GameEventBus.PublishMessage($"Replay saved: {Path.GetFileName(fullPath)}");

        return fullPath;
    }

    /// <summary>
    /// A blank or missing path returns false and leaves LastReplay unchanged. Otherwise LastReplay
    /// becomes the parsed data.
    /// </summary>
    public bool LoadReplayFromPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        string json = File.ReadAllText(path);
        LastReplay = JsonUtility.FromJson<ChallengeReplayData>(json);
        return LastReplay != null;
    }

    public bool LoadLatestReplay()
    {
        string latestPath = Path.Combine(GetReplayDirectoryPath(), latestReplayFilename);
        return LoadReplayFromPath(latestPath);
    }

    /// <summary>
    /// Does nothing for an empty replay or when no controller is set. StopAllCoroutines cancels an
    /// earlier playback. RestorePlaybackInput then puts back the input state that playback
    /// disabled, so the new routine saves the player's real setting rather than the false it left
    /// behind.
    /// </summary>
    public void PlayLastReplay()
    {
        if (LastReplay == null || LastReplay.steps == null || LastReplay.steps.Count == 0 || playbackController == null)
        {
            return;
        }

        StopAllCoroutines();
        RestorePlaybackInput();
        StartCoroutine(PlaybackRoutine(LastReplay));
    }

    private void RestorePlaybackInput()
    {
        if (playbackInputDisabled && rotationInput != null)
        {
            rotationInput.SetInputEnabled(playbackPreviousInputState);
        }

        playbackInputDisabled = false;
    }

    private IEnumerator PlaybackRoutine(ChallengeReplayData replay)
    {
        IsPlayingBack = true;

        if (disableInputDuringPlayback && rotationInput != null)
        {
            playbackPreviousInputState = rotationInput.inputEnabled;
            rotationInput.SetInputEnabled(false);
            playbackInputDisabled = true;
        }

        playbackController.ResetRotation();

        // The clock starts after the reset. Each step waits, checking once per frame, until the
        // elapsed time reaches step.time. Steps already due apply back to back in the same frame:
        // with steps at 0.5 and 0.6, a frame at 0.7 applies both.
        float startedAt = Time.unscaledTime;
        for (int i = 0; i < replay.steps.Count; i++)
        {
            ReplayStep step = replay.steps[i];
            while (Time.unscaledTime - startedAt < step.time)
            {
                yield return null;
            }

            RuntimeBreadcrumbLog.Write(
                "motion",
                $"source=replay-playback shape={(playbackController != null ? playbackController.gameObject.name : "none")} plane={step.plane} angle={step.angle:0.###} t={step.time:0.###}");
            playbackController.ApplyRotation(RotationPlaneInput.ToAxes(step.plane), step.angle);
        }

        RestorePlaybackInput();
        IsPlayingBack = false;
        GameEventBus.PublishMessage("Replay playback complete.");
    }

    private void OnRotationInputApplied(RotationPlane4D plane, float angle)
    {
        RecordStep(plane, angle);
    }

    private void OnChallengeStarted()
    {
        if (recordOnChallengeStart)
        {
            BeginRecording();
        }
    }

    private void OnChallengeWon(float score)
    {
        EndRecording(true, score);
    }

    /// <summary>
    /// The failure event carries no score, so the manager's current estimate is recorded instead,
    /// or 0 when there is no manager.
    /// </summary>
    private void OnChallengeFailed()
    {
        float score = challengeManager != null ? challengeManager.CurrentScoreEstimate : 0f;
        EndRecording(false, score);
    }

    private string GetReplayDirectoryPath()
    {
        return Path.Combine(Application.persistentDataPath, replayDirectoryName);
    }
}
