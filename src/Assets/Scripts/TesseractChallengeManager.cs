/*
 * Runs a timed orientation puzzle. StartChallenge seeds a System.Random to build a target matrix,
 * resets the player's shape and move count, and enters Playing. While Playing, each Update adds
 * frame time, measures how well the controller's current rotation aligns with the target,
 * recomputes the score, and switches to Won or Failed. Hotkeys restart, pause or toggle practice
 * mode, and every state change goes through SetState so the HUD is redrawn. Wins outside practice
 * mode update a PlayerPrefs best score per difficulty and are reported to
 * ProgressionUnlockService, and the started, won and failed events let other components react.
 */
using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Orientation challenge: a seeded chain of plane rotations gives a target 4D
/// orientation that the player must match with RotationPlaneInput before the
/// difficulty's time limit. Score comes from time left, alignment and moves.
/// Practice mode has no time limit and records no wins.
/// </summary>
public class TesseractChallengeManager : MonoBehaviour
{
    [Header("References")]
    public RotationPlaneInput playerInput;
    public ChallengeSettingsConfig settingsConfig;

    [Header("Rules")]
    public ChallengeDifficulty difficulty = ChallengeDifficulty.Normal;
    public bool startOnStart;

    [Header("Keys")]
    public KeyCode retryKey = KeyCode.Y;
    public KeyCode pauseKey = KeyCode.B;
    public KeyCode practiceToggleKey = KeyCode.T;

    [Header("HUD")]
    public TMP_Text stateText;
    public TMP_Text timerText;
    public TMP_Text scoreText;
    public TMP_Text alignmentText;
    public TMP_Text bestText;
    public TMP_Text seedText;
    public TMP_Text tutorialText;

    /// <summary>
    /// Best scores are stored per difficulty under this prefix followed by the enum name, so Normal
    /// and Hard keep separate records.
    /// </summary>
    private const string BestScoreKeyPrefix = "Challenge.BestScore.";

    private Matrix4x4 targetRotation = Matrix4x4.identity;
    private float elapsedSeconds;
    private float alignment;
    private bool practiceMode;
    /// <summary>
    /// Remembers whether input was enabled at pause time, so resuming restores that setting rather
    /// than forcing input on.
    /// </summary>
    private bool inputWasEnabledBeforePause = true;

    public event Action ChallengeStarted;
    public event Action<float> ChallengeWon;
    public event Action ChallengeFailed;

    public ChallengeState State { get; private set; } = ChallengeState.Idle;
    /// <summary>
    /// Zero means no challenge has run yet. NextSeed never returns zero, so retry and the practice
    /// toggle treat zero as a request for a fresh seed.
    /// </summary>
    public int ActiveSeed { get; private set; }
    public float CurrentScoreEstimate { get; private set; }

    private void Start()
    {
        if (playerInput == null)
        {
            playerInput = FindFirstObjectByType<RotationPlaneInput>();
        }

        if (settingsConfig == null)
        {
            // Without an assigned config a default instance is created, so GetSettings has a
            // config to read after Start.
            settingsConfig = ScriptableObject.CreateInstance<ChallengeSettingsConfig>();
        }

        if (startOnStart)
        {
            StartChallenge(NextSeed());
        }
        else
        {
            RefreshHud();
        }
    }

    private void Update()
    {
        // Hotkeys are ignored while a text field has focus, so typing cannot restart or pause the
        // game; the timing code below still runs.
        if (!UiPointerGuard.IsTextInputFocused())
        {
            if (Input.GetKeyDown(retryKey))
            {
                // Retry replays the same seed after a failure or during a run, but draws a fresh
                // seed after a win or when no seed has been played yet.
                StartChallenge(State == ChallengeState.Won || ActiveSeed == 0 ? NextSeed() : ActiveSeed);
            }
            else if (Input.GetKeyDown(pauseKey))
            {
                if (State == ChallengeState.Paused)
                {
                    ResumeChallenge();
                }
                else
                {
                    PauseChallenge();
                }
            }
            else if (Input.GetKeyDown(practiceToggleKey))
            {
                // Toggling practice restarts the current seed, so the timer and score start over
                // under the new mode's rules.
                SetPracticeMode(!practiceMode, true);
            }
        }

        if (State != ChallengeState.Playing)
        {
            return;
        }

        ChallengeDifficultySettings settings = GetSettings();
        // Time only accrues while Playing, so a paused challenge keeps its elapsed time.
        elapsedSeconds += Time.deltaTime;
        Rotatable4DController controller = playerInput != null ? playerInput.targetController : null;
        // Without a controller the alignment falls to zero instead of being measured.
        alignment = controller != null ? ComputeAlignment(targetRotation, controller.CurrentRotation) : 0f;
        CurrentScoreEstimate = ComputeScore(settings);

        // The win check comes before the time check, so reaching the threshold on the frame the
        // time runs out still counts as a win. Practice mode skips the time check entirely.
        if (alignment >= settings.winAlignmentThreshold)
        {
            Win(settings);
        }
        else if (!practiceMode && elapsedSeconds >= settings.timeLimitSeconds)
        {
            SetState(ChallengeState.Failed);
            GameEventBus.PublishMessage("Challenge failed: time is up.");
            ChallengeFailed?.Invoke();
        }

        RefreshHud();
    }

    public void PauseChallenge()
    {
        if (State != ChallengeState.Playing)
        {
            return;
        }

        if (playerInput != null)
        {
            inputWasEnabledBeforePause = playerInput.inputEnabled;
            playerInput.SetInputEnabled(false);
        }

        SetState(ChallengeState.Paused);
    }

    public void ResumeChallenge()
    {
        if (State != ChallengeState.Paused)
        {
            return;
        }

        if (playerInput != null)
        {
            playerInput.SetInputEnabled(inputWasEnabledBeforePause);
        }

        SetState(ChallengeState.Playing);
    }

    /// <summary>
    /// When restartChallenge is false, the state is re-applied through SetState only so the label
    /// switches between Playing and Practice.
    /// </summary>
    public void SetPracticeMode(bool enabled, bool restartChallenge)
    {
        practiceMode = enabled;
        GameEventBus.PublishMessage(enabled ? "Practice mode on: no time limit, no recorded score." : "Practice mode off.");
        if (restartChallenge)
        {
            StartChallenge(ActiveSeed != 0 ? ActiveSeed : NextSeed());
        }
        else
        {
            SetState(State);
        }
    }

    private void StartChallenge(int seed)
    {
        Rotatable4DController controller = playerInput != null ? playerInput.targetController : null;
        if (controller == null)
        {
            GameEventBus.PublishMessage("Challenge needs a shape to rotate.");
            return;
        }

        // Starting over from Paused restores input as ResumeChallenge would; otherwise input would
        // stay disabled through the new run.
        if (State == ChallengeState.Paused)
        {
            playerInput.SetInputEnabled(inputWasEnabledBeforePause);
        }

        ChallengeDifficultySettings settings = GetSettings();
        ActiveSeed = seed;
        targetRotation = BuildTargetRotation(seed, settings);
        elapsedSeconds = 0f;
        // The shape returns to its reset orientation and the move count to zero before the first
        // alignment is measured, so the score starts from that baseline.
        controller.ResetRotation();
        playerInput.ResetMoveCount();
        alignment = ComputeAlignment(targetRotation, controller.CurrentRotation);
        CurrentScoreEstimate = ComputeScore(settings);
        SetState(ChallengeState.Playing);
        GameEventBus.PublishMessage($"Challenge started ({difficulty}, seed {seed}): match the target orientation.");
        ChallengeStarted?.Invoke();
    }

    private void Win(ChallengeDifficultySettings settings)
    {
        // The score is the estimate from the Update that reached the threshold, read before the
        // state changes.
        float score = CurrentScoreEstimate;
        SetState(ChallengeState.Won);
        if (!practiceMode)
        {
            // The stored best is only overwritten by a strictly higher score. Practice runs touch
            // neither PlayerPrefs nor progression.
            if (score > GetBestScore())
            {
                PlayerPrefs.SetFloat(BestScoreKeyPrefix + difficulty, score);
            }

            ProgressionUnlockService.RecordChallengeWin(difficulty, score);
        }

        GameEventBus.PublishMessage($"Challenge won in {elapsedSeconds:0.0}s: score {score:0}.");
        ChallengeWon?.Invoke(score);
    }

    private ChallengeDifficultySettings GetSettings()
    {
        // Any difficulty other than Easy or Hard falls back to the normal settings.
        switch (difficulty)
        {
            case ChallengeDifficulty.Easy:
                return settingsConfig.easy;
            case ChallengeDifficulty.Hard:
                return settingsConfig.hard;
            default:
                return settingsConfig.normal;
        }
    }

    private static Matrix4x4 BuildTargetRotation(int seed, ChallengeDifficultySettings settings)
    {
        System.Random random = new System.Random(seed);
        Matrix4x4 rotation = Matrix4x4.identity;
        // Holds the last plane so that consecutive steps use different planes.
        int previousPlane = -1;
        for (int i = 0; i < settings.targetSteps; i++)
        {
            int plane = random.Next(6);
            if (plane == previousPlane)
            {
                // Adding 1 to 5 and wrapping mod 6 always lands on a different plane. For example,
                // plane 4 with a draw of 3 gives (4+1+3)%6 = 2.
                plane = (plane + 1 + random.Next(5)) % 6;
            }

            previousPlane = plane;
            Vector2Int axes = RotationPlaneInput.ToAxes((RotationPlane4D)plane);
            // Each step turns by the fixed step angle, with the sign chosen by a coin flip.
            float angle = settings.targetStepAngleRadians * (random.Next(2) == 0 ? -1f : 1f);
            // Each new step multiplies on the left, so it is applied after the earlier steps. The
            // same seed and settings always rebuild the same matrix.
            rotation = Quaternion4D.FromPlaneAngle(axes.x, axes.y, angle).ToMatrix() * rotation;
        }

        return rotation;
    }

    // Normalised trace of target^T * current: 1 when the orientations match.
    private static float ComputeAlignment(Matrix4x4 target, Matrix4x4 current)
    {
        float sum = 0f;
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                sum += target[row, col] * current[row, col];
            }
        }

        // The sum of elementwise products equals trace(target^T * current), which is at most 4 for
        // two 4x4 rotations, so the division by 4 maps it into range. The clamp keeps rounding
        // from pushing it past ±1.
        return Mathf.Clamp(sum * 0.25f, -1f, 1f);
    }

    private float ComputeScore(ChallengeDifficultySettings settings)
    {
        // timeLeft is the remaining fraction of the limit; 15 s elapsed of 60 gives 0.75. The 0.01
        // floor prevents division by zero, and practice mode earns no time bonus.
        float timeLeft = practiceMode ? 0f : Mathf.Clamp01(1f - elapsedSeconds / Mathf.Max(0.01f, settings.timeLimitSeconds));
        int moves = playerInput != null ? playerInput.MoveCount : 0;
        // Only moves beyond the number of target steps are penalised. For example, a factor of
        // 0.05 with 10 moves against 6 steps gives 0.2, cutting the score by 20%. The cap at 1
        // zeroes the score.
        float movePenalty = Mathf.Clamp01(settings.movePenaltyFactor * Mathf.Max(0, moves - settings.targetSteps));
        // Negative alignment earns no bonus because of Clamp01.
        float raw = settings.baseScore + settings.timeBonus * timeLeft + settings.maxAlignmentBonus * Mathf.Clamp01(alignment);
        return Mathf.Max(0f, raw * (1f - movePenalty) * settings.scoreMultiplier);
    }

    private float GetBestScore()
    {
        return PlayerPrefs.GetFloat(BestScoreKeyPrefix + difficulty, 0f);
    }

    private void SetState(ChallengeState state)
    {
        State = state;
        if (stateText != null)
        {
            stateText.text = "State: " + (practiceMode && state == ChallengeState.Playing ? "Practice" : state.ToString());
        }

        RefreshHud();
    }

    private void RefreshHud()
    {
        // When the config is missing, settings stay null and the timer text is left unchanged.
        ChallengeDifficultySettings settings = settingsConfig != null ? GetSettings() : null;
        if (timerText != null && settings != null)
        {
            // Practice shows time counting up; normal play shows the time remaining, floored at
            // zero.
            float shown = practiceMode ? elapsedSeconds : Mathf.Max(0f, settings.timeLimitSeconds - elapsedSeconds);
            timerText.text = $"Time: {shown:0.0}s";
        }

        if (scoreText != null)
        {
            scoreText.text = $"Score: {CurrentScoreEstimate:0}";
        }

        if (alignmentText != null)
        {
            // Negative alignment displays as 0%.
            alignmentText.text = $"Align: {Mathf.Clamp01(alignment) * 100f:0}%";
        }

        if (bestText != null)
        {
            bestText.text = $"Best: {GetBestScore():0}";
        }

        if (seedText != null)
        {
            seedText.text = $"Seed: {ActiveSeed}";
        }

        if (tutorialText != null)
        {
            tutorialText.text = State == ChallengeState.Playing
                ? "Tip: Rotate in the 4D planes until Align reaches the goal. " + pauseKey + " pauses."
                : $"Tip: Press {retryKey} to start a challenge. Press {practiceToggleKey} for Practice mode.";
        }
    }

    private static int NextSeed()
    {
        // The integer overload excludes the upper bound, so seeds run from 1 to 999999 and are
        // never zero.
        return UnityEngine.Random.Range(1, 1000000);
    }
}
