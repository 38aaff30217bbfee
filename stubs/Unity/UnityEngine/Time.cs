// Stand-in for UnityEngine.Time: frame count and clocks, advanced by the host's frame loop instead of the engine's.
namespace UnityEngine;

public static class Time
{
    private static double s_time;

    public static int frameCount { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime => deltaTime;
    public static float time => (float)s_time;
    public static float unscaledTime => (float)s_time;
    public static float realtimeSinceStartup => (float)s_time;
    public static double realtimeSinceStartupAsDouble => s_time;

    /// <summary>Host side: starts the next frame, <paramref name="seconds"/> after the previous one.</summary>
    public static void Advance(float seconds)
    {
        frameCount++;
        deltaTime = seconds;
        s_time += seconds;
    }
}
