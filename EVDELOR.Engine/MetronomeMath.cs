using System;

namespace EVDELOR.Engine;

/// <summary>
/// The metronome's arithmetic, on its own so what it is <i>for</i> can be tested.
/// </summary>
public static class MetronomeMath
{
    /// <summary>4/4 is what a bar reads as here; there is no time signature field in the model.</summary>
    public const int BeatsPerBar = 4;

    /// <summary>
    /// True when <paramref name="frame"/> is the first frame of a beat;
    /// <paramref name="accent"/> marks the first beat of a bar. Comparing integer beat
    /// numbers of this frame and the one before keeps it exact at a non-integer rate,
    /// where thresholding on a fraction of a beat would drift.
    /// </summary>
    public static bool IsClick(long frame, double samplesPerBeat, out bool accent, int beatsPerBar = BeatsPerBar)
    {
        accent = false;
        if (frame < 0 || samplesPerBeat < 1 || beatsPerBar < 1) return false;
        // The tiny epsilon keeps a frame that sits exactly on a beat from flooring to the beat
        // before through division error.
        long now = (long)Math.Floor(frame / samplesPerBeat + 1e-12);
        // Frame 0 compares against beat -1, so the very first frame always clicks, and it is
        // accented.
        long before = frame == 0 ? -1 : (long)Math.Floor((frame - 1) / samplesPerBeat + 1e-12);
        if (now == before) return false;
        // Beat numbers count from zero, so beats 0, 4, 8 and so on start bars.
        accent = now % beatsPerBar == 0;
        return true;
    }

    /// <summary>Samples per beat; tempo and rate are floored at 1 so the click density stays finite.</summary>
    public static double SamplesPerBeat(double bpm, int sampleRate) =>
        60.0 / Math.Max(1.0, bpm) * Math.Max(1, sampleRate);
}
