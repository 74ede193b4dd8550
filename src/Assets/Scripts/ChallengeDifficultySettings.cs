using System;

/// <summary>
/// Per-difficulty configuration for challenge target complexity and scoring.
/// </summary>
[Serializable]
public class ChallengeDifficultySettings
{
    public ChallengeDifficulty difficulty;

    // Time/step requirements for target generation.
    public float timeLimitSeconds = 60f;
    public int targetSteps = 6;
    public float targetStepAngleRadians = 0.55f;

    // Win criteria.
    public float winAlignmentThreshold = 0.99f;

    // Score model.
    public float baseScore = 1000f;
    public float timeBonus = 600f;
    public float maxAlignmentBonus = 300f;
    public float movePenaltyFactor = 0.05f;
    public float scoreMultiplier = 1f;
}
