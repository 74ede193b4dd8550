using UnityEngine;
using Shape4D;

/// <summary>
/// Tracks lifetime progression and exposes unlock checks for advanced content.
/// </summary>
public static class ProgressionUnlockService
{
    private const string TotalWinsKey = "Progression.TotalWins";
    private const string BestDifficultyKey = "Progression.BestDifficulty";

    public static int GetTotalWins()
    {
        return PlayerPrefs.GetInt(TotalWinsKey, 0);
    }

    /// <summary>
    /// Record a completed challenge win.
    /// </summary>
    public static void RecordChallengeWin(ChallengeDifficulty difficulty, float score)
    {
        int wins = GetTotalWins() + 1;
        PlayerPrefs.SetInt(TotalWinsKey, wins);

        int currentBest = PlayerPrefs.GetInt(BestDifficultyKey, 0);
        int challengeDifficulty = (int)difficulty;
        if (challengeDifficulty > currentBest)
        {
            PlayerPrefs.SetInt(BestDifficultyKey, challengeDifficulty);
        }

        PlayerPrefs.Save();
    }

    /// <summary>
    /// Evaluate unlock state for a shape.
    /// </summary>
    public static bool IsShapeUnlocked(Shape4DType shape)
    {
        return true;
    }

    public static int WinsNeededFor(Shape4DType shape)
    {
        return 0;
    }

    public static void ResetForTests()
    {
        PlayerPrefs.DeleteKey(TotalWinsKey);
        PlayerPrefs.DeleteKey(BestDifficultyKey);
        PlayerPrefs.Save();
    }
}
