/*
 * A static publish/subscribe hub. Any code can attach handlers to the eight events and raise them
 * through the matching Publish methods without holding a reference to the listeners. Publishing
 * runs the handlers synchronously in subscription order. When no handler is attached, the
 * null-conditional call makes publishing do nothing. The events are static, so handlers stay
 * attached until they are removed; ResetForTests detaches all eight lists at once.
 */
using System;

public static class GameEventBus
{
    public static event Action<string> MessageRequested;
    public static event Action<InteractionMode> ModeChanged;
    public static event Action<ChallengeState> ChallengeStateChanged;
    public static event Action ChallengeStarted;
    public static event Action<float> ChallengeWon;
    public static event Action ChallengeFailed;
    public static event Action<Shape4D.Shape4DType> ShapeLoaded;
    public static event Action<InputPreference> InputPreferenceChanged;

    public static void PublishMessage(string message) => MessageRequested?.Invoke(message);
    public static void PublishModeChanged(InteractionMode mode) => ModeChanged?.Invoke(mode);
    public static void PublishChallengeState(ChallengeState state) => ChallengeStateChanged?.Invoke(state);
    public static void PublishChallengeStarted() => ChallengeStarted?.Invoke();
    public static void PublishChallengeWon(float score) => ChallengeWon?.Invoke(score);
    public static void PublishChallengeFailed() => ChallengeFailed?.Invoke();
    public static void PublishShapeLoaded(Shape4D.Shape4DType shape) => ShapeLoaded?.Invoke(shape);
    public static void PublishInputPreferenceChanged(InputPreference preference) => InputPreferenceChanged?.Invoke(preference);

    public static void ResetForTests()
    {
        MessageRequested = null;
        ModeChanged = null;
        ChallengeStateChanged = null;
        ChallengeStarted = null;
        ChallengeWon = null;
        ChallengeFailed = null;
        ShapeLoaded = null;
        InputPreferenceChanged = null;
    }
}
