/*
 * Keeps the playback position in frames and hands out consecutive slices of it. With a loop set,
 * slices stop at LoopEnd and the position wraps to LoopStart, so each slice is contiguous on the
 * timeline.
 */
namespace EVDELOR.Engine;

public sealed class TransportClock
{
    public long Position { get; private set; }
    public bool IsPlaying { get; private set; }
    public bool LoopEnabled { get; private set; }
    public long LoopStart { get; private set; }
    public long LoopEnd { get; private set; }

    public void Play() => IsPlaying = true;
    public void Stop() { IsPlaying = false; Position = 0; }
    public void Pause() => IsPlaying = false;
    // clampZero = false keeps a negative position.
    public void Seek(long sample, bool clampZero = true) => Position = clampZero ? Math.Max(0, sample) : sample;

    /// <summary>
    /// Invalid ranges disable looping.
    /// </summary>
    public void SetLoop(long start, long end)
    {
        if (end > start && start >= 0)
        {
            LoopEnabled = true;
            LoopStart = start;
            LoopEnd = end;
        }
        else
        {
            LoopEnabled = false;
            LoopStart = 0;
            LoopEnd = 0;
        }
    }

    /// <summary>
    /// Returns 0 when not playing; sliceStart is where the returned frames begin.
    /// </summary>
    public int NextSlice(int maxFrames, out long sliceStart)
    {
        sliceStart = Position;
        if (!IsPlaying || maxFrames <= 0) return 0;
        if (LoopEnabled && LoopEnd > LoopStart)
        {
            // A position outside the loop jumps to LoopStart.
            if (Position >= LoopEnd || Position < 0) Position = LoopStart;
            long remain = LoopEnd - Position;
            if (remain <= 0)
            {
                Position = LoopStart;
                remain = LoopEnd - LoopStart;
            }
            if (remain <= 0)
            {
                sliceStart = Position;
                return 0;
            }
            int n = (int)Math.Min(maxFrames, remain);
            sliceStart = Position;
            Position += n;
            // Wrap now so the next slice starts at LoopStart.
            if (Position >= LoopEnd) Position = LoopStart;
            return n;
        }
        sliceStart = Position;
        Position += maxFrames;
        return maxFrames;
    }
}
