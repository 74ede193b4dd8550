using UnityEngine;

public static class UiInputGate
{
    /// <summary>
    /// True after a UI button (or similar) activated this frame — use to skip scene picking so layers do not thrash.
    /// </summary>
    public static bool WasConsumedThisFrame => consumedFrame == Time.frameCount;

    public static void ConsumeCurrentFrame()
    {
        consumedFrame = Time.frameCount;
    }

    private static int consumedFrame = -1;
}
