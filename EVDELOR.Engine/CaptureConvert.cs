using System;

namespace EVDELOR.Engine;

/// <summary>
/// Where a recorded take belongs: an audio clip, or notes on a MIDI track.
/// </summary>
public enum RecordRoute
{
    /// <summary>Capture the audio output and place it as a clip.</summary>
    Audio,
    /// <summary>Turn played input into a note burst on a MIDI track.</summary>
    Midi,
}

/// <summary>Where a finished take lands on the timeline, in two unit systems at once.</summary>
public readonly struct RecordPlacement
{
    /// <summary>Seconds from the start of the song.</summary>
    public double StartSeconds { get; init; }
    /// <summary>Length of the clip in seconds.</summary>
    public double DurationSeconds { get; init; }
    /// <summary>Where in the captured audio the clip starts; non-zero when the take was clamped to the song start.</summary>
    public double SourceOffsetSeconds { get; init; }
    /// <summary>Timeline position in bars (1-based), the unit clips are stored in.</summary>
    public double StartBar { get; init; }
    /// <summary>Length in bars.</summary>
    public double LengthBars { get; init; }
    /// <summary>True when the take is shorter than <see cref="CaptureConvert.MinimumTakeSeconds"/>.</summary>
    public bool TooShort { get; init; }
}

/// <summary>
/// What recording <i>is</i>, decided where it can be tested: which route a take
/// takes, where it lands on the timeline, and how captured bytes become stereo floats.
/// </summary>
public static class CaptureConvert
{
    /// <summary>Upper bound on the latency compensation applied to a take.</summary>
    public const double MaxLatencySeconds = 0.5;

    /// <summary>Takes shorter than this are flagged as too short.</summary>
    public const double MinimumTakeSeconds = 0.02;

    /// <summary>
    /// A selected MIDI track records notes; anything else records audio.
    /// </summary>
    public static RecordRoute Choose(bool hasSelection, bool selectedIsMidi) => hasSelection && selectedIsMidi
        ? RecordRoute.Midi
        : RecordRoute.Audio;

    /// <summary>
    /// Shifts the take left by the pipeline latency and clamps it to the start of the
    /// song; whatever falls before the start is skipped in the captured audio. Bars
    /// assume four beats to the bar.
    /// </summary>
    public static RecordPlacement Place(double startSeconds, double durationSeconds, double latencySeconds, double tempoBpm)
    {
        // Negative or NaN inputs are treated as zero, so a bad clock reading can never place a
        // take before the song or give it negative length.
        if (double.IsNaN(startSeconds) || startSeconds < 0) startSeconds = 0;
        if (double.IsNaN(durationSeconds) || durationSeconds < 0) durationSeconds = 0;
        if (double.IsNaN(latencySeconds) || latencySeconds < 0) latencySeconds = 0;
        // Latency above half a second is capped, so a misreported device latency cannot swallow
        // the first half second of a take.
        if (latencySeconds > MaxLatencySeconds) latencySeconds = MaxLatencySeconds;

        double start = startSeconds - latencySeconds;
        double duration = durationSeconds;
        double offset = 0;
        // Example: a take started at 0.1 s with 0.3 s of latency gives start -0.2, so the clip
        // lands at 0 and skips the first 0.2 s of captured audio.
        if (start < 0)
        {
            offset = -start;
            duration -= offset;
            start = 0;
        }
        if (duration < 0) duration = 0;
        // Keeps the source offset within the captured length when latency exceeds the whole take.
        if (offset > durationSeconds) offset = durationSeconds;

        // Four beats of 60/bpm seconds each; at 120 bpm a bar is 2 s. A tempo under 1 bpm is
        // floored at 1 to avoid dividing by zero.
        double secondsPerBar = 240.0 / Math.Max(1, tempoBpm);
        return new RecordPlacement
        {
            StartSeconds = start,
            DurationSeconds = duration,
            SourceOffsetSeconds = offset,
            StartBar = start / secondsPerBar + 1,
            LengthBars = duration / secondsPerBar,
            TooShort = duration < MinimumTakeSeconds,
        };
    }

    /// <summary>
    /// Decodes captured PCM (8, 16, 24 or 32-bit integer, or 32-bit float) into
    /// float32 interleaved stereo. Mono input is copied to both channels; channels
    /// beyond the first two are dropped. Returns the number of stereo frames produced.
    /// </summary>
    public static int DecodeToStereo(ReadOnlySpan<byte> source, int bitsPerSample, int channels, bool ieeeFloat, Span<float> destStereo)
    {
        if (channels < 1) channels = 1;
        // For float input the bit depth is ignored and four bytes are read; a depth under 8 bits
        // gives zero bytes and decodes nothing.
        int bytesPerSample = ieeeFloat ? 4 : bitsPerSample / 8;
        if (bytesPerSample <= 0) return 0;

        int srcFrameSize = bytesPerSample * channels;
        // Input shorter than one whole source frame, or an output with no room for one stereo
        // pair, yields zero frames.
        if (srcFrameSize <= 0 || source.Length < srcFrameSize || destStereo.Length < 2) return 0;

        int srcFrames = source.Length / srcFrameSize;
        int dstFrames = destStereo.Length / 2;
        // Output is bounded by whichever side runs out first; trailing partial frames in the
        // source are dropped.
        if (srcFrames > dstFrames) srcFrames = dstFrames;

        for (int f = 0; f < srcFrames; f++)
        {
            int o = f * srcFrameSize;
            float left = ReadSample(source, o, bytesPerSample, ieeeFloat);
            // Only the first two channels are read; mono is duplicated so both sides carry the
            // same signal.
            float right = channels > 1 ? ReadSample(source, o + bytesPerSample, bytesPerSample, ieeeFloat) : left;
            destStereo[f * 2] = left;
            destStereo[f * 2 + 1] = right;
        }
        return srcFrames;
    }

    private static float ReadSample(ReadOnlySpan<byte> source, int offset, int bytes, bool ieeeFloat)
    {
        if (ieeeFloat)
        {
            // The unsigned compare also rejects negative offsets and buffers shorter than four
            // bytes, since the subtraction then wraps to a huge value.
            if ((uint)offset > (uint)(source.Length - 4)) return 0f;
            return BitConverter.ToSingle(source.Slice(offset, 4));
        }
        if (bytes == 2)
        {
            if ((uint)offset > (uint)(source.Length - 2)) return 0f;
            return BitConverter.ToInt16(source.Slice(offset, 2)) / 32768f;
        }
        if (bytes == 3)
        {
            if ((uint)offset > (uint)(source.Length - 3)) return 0f;
            // 24-bit samples are assembled little-endian by hand.
            int raw = source[offset] | (source[offset + 1] << 8) | (source[offset + 2] << 16);
            // Sign-extends from bit 23, so 0xFFFFFF becomes -1 rather than 16777215.
            if ((raw & 0x800000) != 0) raw |= unchecked((int)0xFF000000);
            // Dividing by 2^23 maps the range to -1..just under 1.
            return raw / 8388608f;
        }
        if (bytes == 4)
        {
            if ((uint)offset > (uint)(source.Length - 4)) return 0f;
            return BitConverter.ToInt32(source.Slice(offset, 4)) / 2147483648f;
        }
        // 8-bit PCM is stored unsigned.
        if (bytes == 1)
        {
            if ((uint)offset >= (uint)source.Length) return 0f;
            // Midpoint 128 is silence, so 0 maps to -1 and 255 to about 0.992.
            return (source[offset] - 128) / 128f;
        }
        return 0f;
    }
}
