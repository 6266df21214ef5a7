using System;

namespace EVDELOR.Engine;

/// <summary>
/// Tick↔bar arithmetic for imported Standard MIDI Files.
/// Kept here rather than in the importer so that the conversion can be reasoned
/// about and tested on its own.
/// </summary>
public static class MidiTiming
{
    /// <summary>
    /// Converts a tick span at the file's own resolution into bars. A span of zero or
    /// negative length counts as one tick.
    /// </summary>
    public static (double startBar, double lengthBars) BarsFromTicks(
        long startTick, long endTick, int ppq, int beatsPerBar = 4)
    {
        int resolution = Math.Max(1, ppq);
        int beats = Math.Max(1, beatsPerBar);
        // A reversed span is collapsed to zero length, which is then counted as one tick below.
        if (endTick < startTick) endTick = startTick;
        double startBeat = (double)startTick / resolution;
        // Example: at 480 ppq, ticks 960 to 1440 are beats 2 to 3, which is bar offset 0.5 and
        // length 0.25 bars.
        double lengthBeat = (double)Math.Max(1, endTick - startTick) / resolution;
        // Start bars are zero-based here, unlike the one-based bar in the record placement.
        return (startBeat / beats, lengthBeat / beats);
    }
}
