using System;

namespace EVDELOR.Engine;

/// <summary>
/// A seam between two looping sweeps, kept pure so it can be tested against a known
/// blend rather than only listened to.
/// </summary>
public static class Crossfade
{
    /// <summary>
    /// Linear crossfade from <paramref name="history"/> into <paramref name="dest"/> over the
    /// first <paramref name="frames"/> interleaved stereo frames.
    /// </summary>
    public static void Apply(Span<float> dest, ReadOnlySpan<float> history, int frames)
    {
        int n = Math.Min(frames, Math.Min(dest.Length / 2, history.Length / 2));
        // A fade of zero or one frame is skipped.
        if (n <= 1) return;
        float denominator = n;
        for (int i = 0; i < n; i++)
        {
            // The weight runs from 0 to (n-1)/n, so the last faded frame still holds a trace of
            // the history and the frame after it is pure new signal.
            float arrive = i / denominator;
            int o = i * 2;
            dest[o] = dest[o] * arrive + history[o] * (1 - arrive);
            dest[o + 1] = dest[o + 1] * arrive + history[o + 1] * (1 - arrive);
        }
    }
}
