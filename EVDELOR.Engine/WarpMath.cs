namespace EVDELOR.Engine;

/// <summary>
/// Playback speed for material recorded at one tempo and played in a project at another,
/// kept as pure arithmetic so it can be tested.
/// </summary>
public static class WarpMath
{
    /// <summary>How much faster the clock should run to turn <paramref name="originalBpm"/> material into <paramref name="projectBpm"/>.</summary>
    public static double PlaybackSpeed(bool warp, double originalBpm, double projectBpm)
    {
        // An unknown original tempo, or one nonsensically slow, means "play it as is".
        if (!warp || originalBpm <= 1 || projectBpm <= 1) return 1.0;

        // Example: 90 bpm material in a 120 bpm project plays at 1.333 times speed.
        double ratio = projectBpm / originalBpm;
        // The speed is clamped to a factor of four either way.
        if (ratio < 0.25) return 0.25;
        if (ratio > 4.0) return 4.0;
        return ratio;
    }
}
