/*
 * An asset created from the editor's Create menu that holds the default difficulty and one preset
 * each for easy, normal and hard. From easy to hard, the time limit falls from 90 to 45 seconds.
 * Every other value rises: more target steps, larger step angles, a stricter win alignment
 * threshold, bigger base, time and alignment scores, a heavier move penalty, and a multiplier
 * going from 1 to 1.35.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ChallengeSettingsConfig", menuName = "4D Shapes/Config/Challenge Settings")]
public class ChallengeSettingsConfig : ScriptableObject
{
    public ChallengeDifficulty defaultDifficulty = ChallengeDifficulty.Normal;
    public ChallengeDifficultySettings easy = new ChallengeDifficultySettings
    {
        difficulty = ChallengeDifficulty.Easy,
        timeLimitSeconds = 90f,
        targetSteps = 4,
        targetStepAngleRadians = 0.45f,
        winAlignmentThreshold = 0.985f,
        baseScore = 800f,
        timeBonus = 450f,
        maxAlignmentBonus = 200f,
        movePenaltyFactor = 0.03f,
        scoreMultiplier = 1f
    };
    public ChallengeDifficultySettings normal = new ChallengeDifficultySettings
    {
        difficulty = ChallengeDifficulty.Normal,
        timeLimitSeconds = 60f,
        targetSteps = 6,
        targetStepAngleRadians = 0.55f,
        winAlignmentThreshold = 0.99f,
        baseScore = 1000f,
        timeBonus = 650f,
        maxAlignmentBonus = 300f,
        movePenaltyFactor = 0.05f,
        scoreMultiplier = 1.15f
    };
    public ChallengeDifficultySettings hard = new ChallengeDifficultySettings
    {
        difficulty = ChallengeDifficulty.Hard,
        timeLimitSeconds = 45f,
        targetSteps = 9,
        targetStepAngleRadians = 0.65f,
        winAlignmentThreshold = 0.995f,
        baseScore = 1200f,
        timeBonus = 900f,
        maxAlignmentBonus = 450f,
        movePenaltyFactor = 0.075f,
        scoreMultiplier = 1.35f
    };
}
