// Stand-in for Unity's Time (not Unity): a manual clock advanced by the frame loop.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float smoothDeltaTime => deltaTime;

        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        public static double realtimeSinceStartupAsDouble { get; private set; }

        public static int frameCount { get; private set; }

        public static float timeScale { get; set; } = 1f;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            deltaTime = seconds * timeScale;
            unscaledTime += seconds;
            time += deltaTime;
            // Real time follows the frame steps here, not the wall clock Unity reads, so it stands
            // still between Advance calls.
            realtimeSinceStartupAsDouble += seconds;
        }

        internal static void Reset()
        {
            time = unscaledTime = deltaTime = unscaledDeltaTime = 0f;
            realtimeSinceStartupAsDouble = 0d;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
