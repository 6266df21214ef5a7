/*
 * Checks the engine's timing, MIDI, capture, DSP, rendering and preview-voice behaviour against
 * hand-worked numbers, using xUnit facts and theories. Every test builds its own clock, take,
 * envelope, renderer or mixer, so no state passes between tests. Within a test the order of calls
 * matters, because these objects keep position, open notes, gain or voices from one call to the
 * next. Expected values follow from simple arithmetic on the inputs, such as 120 bpm at 44100 Hz
 * giving 22050 samples a beat and 2 seconds a bar.
 */
using EVDELOR.Engine;
using Xunit;

namespace EVDELOR.Tests;

public class TransportTests
{
    [Fact]
    public void NextSlice_StopsAtLoopEndAndWrapsToLoopStart()
    {
        var clock = new TransportClock();
        Assert.Equal(0, clock.NextSlice(64, out _));           // stopped: nothing handed out

        // The loop runs from 100 up to 200, so from 150 a 64-frame request can only reach 200 and
        // yields 50 frames.
        clock.SetLoop(100, 200);
        clock.Seek(150);
        clock.Play();
        Assert.Equal(50, clock.NextSlice(64, out long s1));    // cut at LoopEnd
        Assert.Equal(150, s1);
        // After the wrap the position is 100, so this slice covers 100 to 164, and the next one is
        // cut at 200 after 36 frames, wrapping the position back to 100.
        Assert.Equal(64, clock.NextSlice(64, out long s2));    // next slice starts at LoopStart
        Assert.Equal(100, s2);
        Assert.Equal(36, clock.NextSlice(64, out long s3));
        Assert.Equal(164, s3);
        Assert.Equal(100, clock.Position);

        clock.Seek(500);                                      // past the loop: back to its start
        Assert.Equal(10, clock.NextSlice(10, out long s4));
        Assert.Equal(100, s4);

        clock.SetLoop(300, 300);                              // invalid bounds: plays straight on
        // With no valid loop, 190 plus 64 passes 200 uncut and the clock ends at 254. This also
        // shows that the new SetLoop call replaced the earlier 100 to 200 loop.
        clock.Seek(190);
        Assert.Equal(64, clock.NextSlice(64, out long s5));
        Assert.Equal(190, s5);
        Assert.Equal(254, clock.Position);
    }

    [Fact]
    public void Metronome_ClicksOnEachBeatStartAndAccentsBarStarts()
    {
        // At 120 bpm a beat is half a second, and half of 44100 is 22050. The third argument is
        // the number of decimal places compared.
        Assert.Equal(22050, MetronomeMath.SamplesPerBeat(120, 44100), 9);

        // 100.5 samples a beat: beats start at 0, 100.5, 201, 301.5, 402, so frames 0, 101, 201, 302, 402.
        var clicks = new List<long>();
        var accents = new List<long>();
        for (long f = 0; f <= 450; f++)
        {
            // Beat 4 at frame 402 is accented along with beat 0, so the default bar here is four
            // beats.
            if (!MetronomeMath.IsClick(f, 100.5, out bool accent)) continue;
            clicks.Add(f);
            if (accent) accents.Add(f);
        }
        Assert.Equal(new long[] { 0, 101, 201, 302, 402 }, clicks);
        Assert.Equal(new long[] { 0, 402 }, accents);

        // Frame 66150 is the start of beat 3, which opens the second bar when a bar has three
        // beats, so it is accented.
        Assert.True(MetronomeMath.IsClick(3 * 22050, 22050, out bool third, beatsPerBar: 3));
        Assert.True(third);
        Assert.False(MetronomeMath.IsClick(-1, 22050, out _));
    }

    [Theory]
    [InlineData(false, 90, 120, 1.0)]      // warp off
    [InlineData(true, 0, 120, 1.0)]        // unknown original tempo
    [InlineData(true, 90, 120, 4.0 / 3)]
    [InlineData(true, 20, 200, 4.0)]       // clamped to four times faster
    [InlineData(true, 200, 20, 0.25)]      // clamped to four times slower
    public void PlaybackSpeed_IsTempoRatioClampedToFourfold(bool warp, double original, double project, double expected)
    {
        // The speed is project tempo over original tempo: 120 / 90 = 4/3. A ratio of 200 / 20 = 10
        // is held at 4, and 20 / 200 = 0.1 is held at 0.25.
        Assert.Equal(expected, WarpMath.PlaybackSpeed(warp, original, project), 9);
    }

    [Fact]
    public void BarsFromTicks_ConvertsAtFileResolution()
    {
        // At 480 ticks a beat and four beats a bar, a bar is 1920 ticks. Tick 960 is half a bar,
        // and the 480-tick length is a quarter of one.
        Assert.Equal((0.5, 0.25), MidiTiming.BarsFromTicks(960, 1440, 480));
        Assert.Equal((0.5, 1.0 / 1920), MidiTiming.BarsFromTicks(960, 960, 480));   // zero length counts one tick
        Assert.Equal((0.5, 1.0 / 1920), MidiTiming.BarsFromTicks(960, 0, 480));     // reversed collapses the same way
        // A three-beat bar is 1440 ticks, so both the start and the 1440-tick length come to one
        // bar.
        Assert.Equal((1.0, 1.0), MidiTiming.BarsFromTicks(1440, 2880, 480, 3));    // 3/4: three beats a bar
    }
}

public class MidiTakeTests
{
    [Fact]
    public void NoteOnOff_RecordsLengthAndIgnoresStrayOffs()
    {
        var take = new MidiTake();
        // Velocity 200 is held at 127 and velocity 0 is raised to 1, as the asserts below show.
        take.NoteOn(60, 200, 1.0);
        Assert.True(take.NoteOff(60, 1.5));
        Assert.False(take.NoteOff(60, 2.0));                  // second off finds nothing
        Assert.False(take.NoteOff(61, 2.0));                  // off with no on
        take.NoteOn(62, 0, 3.0);
        take.NoteOff(62, 3.0);                                // same instant: minimum length

        // The two stray offs add nothing, so only the two notes that had an on are counted.
        Assert.Equal(2, take.Count);
        Assert.Equal(0, take.OpenCount);
        Assert.Equal(0.5, take.Notes[0].LengthBars, 9);
        Assert.Equal(127, take.Notes[0].Velocity);
        Assert.Equal(1, take.Notes[1].Velocity);
        // The note on key 62 began and ended at 3.0, so its length is raised to the 1/128-bar
        // minimum.
        Assert.Equal(1.0 / 128, take.Notes[1].LengthBars, 12);
    }

    [Fact]
    public void ReStrike_ClosesOldNote_AndCloseHeldEndsEveryHeldKey()
    {
        var take = new MidiTake();
        take.NoteOn(62, 90, 2.0);
        // Striking key 62 again while it is held ends the first note at 2.25 and opens a second
        // one. Each note is counted when it starts, which is why the count is 3 while two notes
        // are still open.
        take.NoteOn(62, 80, 2.25);
        take.NoteOn(64, 70, 2.5);
        Assert.Equal(3, take.Count);
        Assert.Equal(2, take.OpenCount);
        Assert.Equal(0.25, take.Notes[0].LengthBars, 9);

        // CloseHeld reports the two notes it ended at 3.0: key 62 from 2.25, a length of 0.75, and
        // key 64 from 2.5, a length of 0.5.
        Assert.Equal(2, take.CloseHeld(3.0));
        Assert.Equal(0, take.OpenCount);
        Assert.Equal(0.75, take.Notes[1].LengthBars, 9);
        Assert.Equal(0.5, take.Notes[2].LengthBars, 9);
        Assert.False(take.NoteOff(64, 3.5));
    }

    [Theory]
    [InlineData(1.13, 0.25, 1.25)]
    [InlineData(0.125, 0.25, 0.0)]         // midpoint rounds to even
    [InlineData(0.375, 0.25, 0.5)]
    [InlineData(-0.3, 0.25, 0.0)]          // clamped at zero
    [InlineData(1.13, 0.0, 1.13)]          // no grid
    [InlineData(-1.0, 0.0, 0.0)]
    public void Snap_RoundsToGridAndNeverGoesNegative(double bar, double step, double expected)
    {
        // Bars are divided by the step and rounded: 1.13 / 0.25 = 4.52 gives 5, that is 1.25. 0.5
        // and 1.5 round to even, giving 0 and 2. A zero step leaves the bar as it is, apart from
        // the clamp at zero.
        Assert.Equal(expected, MidiTake.Snap(bar, step), 9);
    }

    [Fact]
    public void Quantize_SnapsStartAndEndAndKeepsAtLeastOneStep()
    {
        var take = new MidiTake();
        take.NoteOn(60, 100, 1.1); take.NoteOff(60, 1.2);     // 1.0 .. 1.25
        take.NoteOn(61, 100, 1.0); take.NoteOff(61, 1.05);    // snaps to zero length: one step
        take.NoteOn(62, 100, 1.13); take.NoteOff(62, 1.9);    // 1.25 .. 2.0
        // Start and end snap separately: 1.1 gives 1.0 and 1.2 gives 1.25. 1.05 also gives 1.0,
        // leaving zero length, which is raised to one step. 1.9 / 0.25 = 7.6 rounds to 8, so the
        // last note ends at 2.0.
        take.Quantize(0.25);

        Assert.Equal(1.0, take.Notes[0].StartBar, 9);
        Assert.Equal(0.25, take.Notes[0].LengthBars, 9);
        Assert.Equal(1.0, take.Notes[1].StartBar, 9);
        Assert.Equal(0.25, take.Notes[1].LengthBars, 9);
        Assert.Equal(1.25, take.Notes[2].StartBar, 9);
        Assert.Equal(0.75, take.Notes[2].LengthBars, 9);
    }
}

public class CaptureTests
{
    [Fact]
    public void Choose_RecordsMidiOnlyOnASelectedMidiTrack()
    {
        // The route is Midi only when both flags are true. Either flag alone gives Audio.
        Assert.Equal(RecordRoute.Midi, CaptureConvert.Choose(true, true));
        Assert.Equal(RecordRoute.Audio, CaptureConvert.Choose(true, false));
        Assert.Equal(RecordRoute.Audio, CaptureConvert.Choose(false, true));
    }

    [Fact]
    public void Place_ShiftsByLatency_ClampsAtSongStart_AndCapsLatency()
    {
        // Latency is taken off the start, so 4.0 becomes 3.9 seconds. At 2 seconds a bar that is
        // 1.95 bars, plus one because bars count from 1, giving 2.95.
        var p = CaptureConvert.Place(4.0, 2.0, 0.1, 120);     // 2 s a bar
        Assert.Equal(3.9, p.StartSeconds, 9);
        Assert.Equal(2.95, p.StartBar, 9);
        Assert.Equal(1.0, p.LengthBars, 9);
        Assert.Equal(0, p.SourceOffsetSeconds, 9);
        Assert.False(p.TooShort);

        // 0.1 minus 0.3 would fall before the song start, so the clip is placed at 0 and the first
        // 0.2 seconds of the take are skipped. 0.8 seconds remain, which is 0.4 of a bar.
        p = CaptureConvert.Place(0.1, 1.0, 0.3, 120);        // lands at 0, skips 0.2 s of audio
        Assert.Equal(0, p.StartSeconds, 9);
        Assert.Equal(1.0, p.StartBar, 9);
        Assert.Equal(0.2, p.SourceOffsetSeconds, 9);
        Assert.Equal(0.8, p.DurationSeconds, 9);
        Assert.Equal(0.4, p.LengthBars, 9);

        p = CaptureConvert.Place(1.0, 1.0, 2.0, 120);        // latency capped at 0.5 s
        Assert.Equal(0.5, p.StartSeconds, 9);
        Assert.Equal(1.25, p.StartBar, 9);

        // The 0.4-second skip is cut to the 0.1-second length of the take. That leaves no audio,
        // so the take is flagged too short.
        p = CaptureConvert.Place(0.0, 0.1, 0.4, 60);         // latency longer than the take
        Assert.Equal(0, p.DurationSeconds, 9);
        Assert.Equal(0.1, p.SourceOffsetSeconds, 9);
        Assert.True(p.TooShort);
    }

    [Fact]
    public void DecodeToStereo_ReadsEachFormatAndMapsChannels()
    {
        var dest = new float[8];
        // 16-bit stereo: 0x4000 = 0.5, 0x8000 = -1; the trailing odd byte is a partial frame.
        Assert.Equal(1, CaptureConvert.DecodeToStereo(new byte[] { 0x00, 0x40, 0x00, 0x80, 0x11 }, 16, 2, false, dest));
        Assert.Equal(new[] { 0.5f, -1f }, dest[..2]);

        // 8-bit mono is unsigned and copied to both sides.
        Assert.Equal(3, CaptureConvert.DecodeToStereo(new byte[] { 0, 255, 128 }, 8, 1, false, dest));
        Assert.Equal(new[] { -1f, -1f, 127f / 128, 127f / 128, 0f, 0f }, dest[..6]);

        // 24-bit mono: 0xFFFFFF sign-extends to -1, 0x400000 is half scale.
        Assert.Equal(2, CaptureConvert.DecodeToStereo(new byte[] { 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x40 }, 24, 1, false, dest));
        Assert.Equal(new[] { -1f / 8388608, -1f / 8388608, 0.5f, 0.5f }, dest[..4]);

        // 32-bit integer mono.
        Assert.Equal(1, CaptureConvert.DecodeToStereo(BitConverter.GetBytes(0x40000000), 32, 1, false, dest));
        Assert.Equal(0.5f, dest[0]);

        // Float, three channels: the third is dropped; output room bounds the frame count.
        var src = new float[] { 0.25f, -0.75f, 0.9f, 0.1f, 0.2f, 0.3f };
        var bytes = new byte[src.Length * 4];
        Buffer.BlockCopy(src, 0, bytes, 0, bytes.Length);
        // The float path still decodes with a bit depth of 0. Only the first two channels are
        // kept, and the two-float span holds a single stereo frame.
        Assert.Equal(1, CaptureConvert.DecodeToStereo(bytes, 0, 3, true, dest.AsSpan(0, 2)));
        Assert.Equal(new[] { 0.25f, -0.75f }, dest[..2]);
        Assert.Equal(2, CaptureConvert.DecodeToStereo(bytes, 32, 3, true, dest));
        Assert.Equal(new[] { 0.1f, 0.2f }, dest[2..4]);

        // A 4-bit format yields no frames.
        Assert.Equal(0, CaptureConvert.DecodeToStereo(new byte[] { 1, 2 }, 4, 1, false, dest));
    }
}

public class DspTests
{
    [Fact]
    public void Crossfade_BlendsLinearlyFromHistoryOverTheFadeFrames()
    {
        var dest = new float[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        var history = new float[] { 0, 2, 0, 2, 0, 2, 0, 2, 0, 2 };
        // The buffers are interleaved stereo. Frame k takes k/4 of dest and the rest from history:
        // frame 1 gives 0.25*1 + 0.75*0 = 0.25 and 0.25*1 + 0.75*2 = 1.75. From frame 4 on, dest
        // is untouched.
        Crossfade.Apply(dest, history, 4);
        Assert.Equal(new float[] { 0, 2, 0.25f, 1.75f, 0.5f, 1.5f, 0.75f, 1.25f, 1, 1 }, dest);

        var one = new float[] { 1, 1 };
        Crossfade.Apply(one, history, 1);                     // a one-frame fade is skipped
        Assert.Equal(new float[] { 1, 1 }, one);

        var shortHistory = new float[] { 0, 0, 0, 0 };        // bounded by the shorter side
        var longer = new float[] { 1, 1, 1, 1, 1, 1 };
        // The history holds two frames, so the fade is two frames long: frame 0 is all history and
        // frame 1 is half of each.
        Crossfade.Apply(longer, shortHistory, 10);
        Assert.Equal(new float[] { 0, 0, 0.5f, 0.5f, 1, 1 }, longer);
    }

    [Fact]
    public void Limit_IsLinearBelowKneeAndBendsTowardUnity()
    {
        Assert.Equal(0.5f, Dsp.Limit(0.5f));
        Assert.Equal(-0.9f, Dsp.Limit(-0.9f));
        // One knee-span above the knee: threshold + span * tanh(1).
        Assert.Equal(0.9660509f + 0.0339491f * 0.7615942f, Dsp.Limit(1.0f), 5);
        Assert.True(Dsp.Limit(1.5f) > Dsp.Limit(1.0f));
        Assert.Equal(1f, Dsp.Limit(100f));
        Assert.Equal(-1f, Dsp.Limit(-100f));
        // NaN and infinity both come out as silence instead of passing through.
        Assert.Equal(0f, Dsp.Limit(float.NaN));
        Assert.Equal(0f, Dsp.Limit(float.PositiveInfinity));
    }

    [Fact]
    public void EqualPowerPan_IsUnityAtCenterAndConstantPower()
    {
        Dsp.EqualPowerPan(0f, out float l, out float r);
        Assert.Equal(1f, l, 5);
        Assert.Equal(1f, r, 5);
        Dsp.EqualPowerPan(-1f, out l, out r);
        Assert.Equal(MathF.Sqrt(2), l, 5);
        Assert.Equal(0f, r, 5);
        Dsp.EqualPowerPan(5f, out l, out r);                  // clamped to hard right
        Assert.Equal(0f, l, 5);
        Assert.Equal(MathF.Sqrt(2), r, 5);
        Dsp.EqualPowerPan(0.3f, out l, out r);
        // The squares of the two gains always add up to 2: the centre gives 1 and 1, and hard left
        // gives sqrt(2) and 0.
        Assert.Equal(2f, l * l + r * r, 5);
    }

    [Fact]
    public void SelectStealIndex_StealsOldestSoundingVoiceOnlyWhenFull()
    {
        var releasing = new int[34];
        var starts = new long[34];
        for (int i = 0; i < starts.Length; i++) starts[i] = 1000 + i;

        // With all 31 voices sounding, the limit of 32 is not reached, so no voice is stolen.
        Assert.Equal(-1, Dsp.SelectStealIndex(releasing, starts, 31));   // room left
        starts[5] = 10;
        Assert.Equal(5, Dsp.SelectStealIndex(releasing, starts, 32));
        starts[7] = 10;
        Assert.Equal(7, Dsp.SelectStealIndex(releasing, starts, 32));    // last of equal oldest

        releasing[7] = 1;                                                // fading voices are never stolen
        // 33 voices with one fading leaves 32 sounding, so the oldest sounding voice, slot 5, is
        // stolen. With a second voice fading, 31 remain and nothing is stolen.
        Assert.Equal(5, Dsp.SelectStealIndex(releasing, starts, 33));
        releasing[5] = 1;                                                // nor counted toward the limit
        Assert.Equal(-1, Dsp.SelectStealIndex(releasing, starts, 33));
    }

    [Fact]
    public void OutputEnvelope_RampsLinearlyAndRetargetsFromWhereItIs()
    {
        var env = new OutputEnvelope();
        env.Snap(1f);
        env.SetTarget(0f, 4);
        var buf = Ones(6);
        // From 1 toward 0 over 4 frames, each frame steps by -0.25 before it is applied, so the
        // first stereo frame is already 0.75. The last two frames stay at 0.
        env.Apply(buf);
        Assert.Equal(new[] { 0.75f, 0.75f, 0.5f, 0.5f, 0.25f, 0.25f, 0f, 0f, 0f, 0f, 0f, 0f }, buf);
        Assert.True(env.AtTarget);

        env.SetTarget(1f, 4);
        // Starting at 0 and aiming for 1 over 4 frames, two frames bring the gain to 0.5.
        env.Apply(Ones(2));
        Assert.Equal(0.5f, env.Gain);
        env.SetTarget(0f, 2);                                  // mid-ramp: -0.25 a frame from 0.5
        buf = Ones(3);
        env.Apply(buf);
        Assert.Equal(new[] { 0.25f, 0.25f, 0f, 0f, 0f, 0f }, buf);

        // A target of 2 is held at 1, and a zero-frame ramp still takes one frame, so a single
        // frame reaches 1.
        env.SetTarget(2f, 0);                                  // clamped to 1, ramp floored at one frame
        env.Apply(Ones(1));
        Assert.Equal(1f, env.Gain);
        env.Snap(-1f);
        // Snap holds negative values at 0.
        Assert.Equal(0f, env.Gain);
    }

    /// <summary>
    /// Buffers are interleaved stereo, so there are two floats for each frame.
    /// </summary>
    private static float[] Ones(int frames) => Enumerable.Repeat(1f, frames * 2).ToArray();
}

public class ProjectRendererTests
{
    [Fact]
    public void Meters_FallOverSilence_WhileTheClockIsStopped()
    {
        // A full-scale track lights its clip light; a second of stopped clock puts it out.
        var clip = new AudioClipRender { Pcm = Enumerable.Repeat(1f, 44100 * 2).ToArray() };
        var snap = new RenderSnapshot { Tracks = new[] { new TrackRender { Audio = new[] { clip } } } };
        var clock = new TransportClock();
        var renderer = new ProjectRenderer();
        var meters = new MeterBank();
        var buf = new float[44100 * 2];
        renderer.SnapToTargets(snap);
        clock.Play();
        renderer.Render(snap, clock, buf, false, meters);
        // Slot 1 of the meters reads the full-scale track: its peak is near 1 and a clip hold is
        // set.
        Assert.True(meters.Peak[1] > 0.99f && meters.ClipHold[1] > 0);

        clock.Stop();
        // This renders 44100 frames, one second, with the clock stopped. All meters must decay
        // below 0.01 and the clip hold must clear.
        renderer.Render(snap, clock, buf, false, meters);
        Assert.True(meters.Peak[0] < 0.01f && meters.Peak[1] < 0.01f && meters.Rms[1] < 0.01f);
        Assert.Equal(0, meters.ClipHold[1]);
    }

    [Fact]
    public void LoopWrap_FallsToSilenceBeforeTheJoinAndRisesAfterIt()
    {
        // A half-scale track looped over its first 6000 frames: the wrap is a join inside one
        // render, with a 32-frame dip on each side of it.
        var clip = new AudioClipRender { Pcm = Enumerable.Repeat(0.5f, 8000 * 2).ToArray() };
        var snap = new RenderSnapshot { Tracks = new[] { new TrackRender { Audio = new[] { clip } } }, Limiter = false };
        var clock = new TransportClock();
        clock.SetLoop(0, 6000);
        clock.Play();
        var renderer = new ProjectRenderer();
        renderer.SnapToTargets(snap);
        var buf = new float[8000 * 2];
        renderer.Render(snap, clock, buf, false);
        // Frame 5967 is still at full level. From 5968 the gain falls by 1/32 a frame, reaching 0
        // at 5999. After the wrap, frame 6000 starts at 0 and frame 6031 is back to 31/32.
        Assert.Equal(0.5f, buf[5967 * 2], 1e-6f);
        Assert.Equal(0.5f * 31 / 32, buf[5968 * 2], 1e-6f);
        Assert.Equal(0f, buf[5999 * 2], 1e-6f);
        Assert.Equal(0f, buf[6000 * 2], 1e-6f);
        Assert.Equal(0.5f * 31 / 32, buf[6031 * 2], 1e-6f);
    }
}

public class PreviewMixerTests
{
    // A tone at a quarter of the rate steps pi/2 a frame: sin runs 0, 1, 0, -1. On an 8-frame voice
    // the attack and release are 2 frames each, so the envelope is 0, .5, 1, 1, 1, 1, 1, .5.
    private static readonly float[] EightFrameSine = { 0f, 0.1f, 0f, -0.2f, 0f, 0.2f, 0f, -0.1f };

    [Fact]
    public void Synth_MixesIntoOutputAcrossBlocksAndEnds()
    {
        var mixer = new PreviewMixer();
        mixer.TriggerSynth(44100, 11025, 1f, 8);
        var a = Filled(4, 1f);
        var b = Filled(6, 1f);
        // The 8-frame voice spans two calls, 4 frames and then 6. It is added onto the 1s already
        // in the buffers, and the last two frames stay at 1 once the voice has ended.
        mixer.Mix(a, 44100);
        mixer.Mix(b, 44100);
        var left = a.Where((_, i) => i % 2 == 0).Concat(b.Where((_, i) => i % 2 == 0)).ToArray();
        var right = a.Where((_, i) => i % 2 == 1).Concat(b.Where((_, i) => i % 2 == 1)).ToArray();
        var expected = EightFrameSine.Select(s => 1f + s).Concat(new[] { 1f, 1f }).ToArray();
        Assert.Equal(expected, left, new ToleranceComparer());
        Assert.Equal(expected, right, new ToleranceComparer());
    }

    [Fact]
    public void EightSlots_NinthTriggerIsDropped_AndFinishedVoicesFreeTheirSlots()
    {
        var mixer = new PreviewMixer();
        for (int i = 0; i < 9; i++) mixer.TriggerSynth(44100, 11025, 1f, 8, i);
        var buf = Filled(8, 0f);
        mixer.Mix(buf, 44100);
        // Eight voices are added at frame 3, each giving -0.2. The ninth trigger found no free
        // slot.
        Assert.Equal(8 * -0.2f, buf[3 * 2], 4);

        mixer.TriggerSynth(44100, 11025, 1f, 8);
        buf = Filled(8, 0f);
        mixer.Mix(buf, 44100);
        // The first eight voices ended at frame 8, so the new trigger gets a slot and sounds
        // alone.
        Assert.Equal(-0.2f, buf[3 * 2], 4);
    }

    [Fact]
    public void ReleasePitch_ShortensToAboutTwentyFiveMillisecondsButNeverLengthens()
    {
        var mixer = new PreviewMixer();
        mixer.TriggerSynth(44100, 11025, 1f, 44100, 60);
        mixer.TriggerSynth(44100, 11025, 1f, 100, 62);
        mixer.ReleasePitch(60);                               // 44100 / 40 = 1102 frames left
        mixer.ReleasePitch(62);                               // already shorter: stays 100
        var buf = Filled(1200, 0f);
        mixer.Mix(buf, 44100);
        // Frame 1101 is odd, so both sines are at +-1; past 1102 nothing sounds.
        Assert.NotEqual(0f, buf[1101 * 2]);
        Assert.All(buf[(1102 * 2)..], s => Assert.Equal(0f, s));
        // Frame 151: the short voice is over, the long one sounds alone at full envelope (sine -1).
        Assert.Equal(-0.2f, buf[151 * 2], 4);
    }

    [Fact]
    public void Sample_ReadsStereoAtRateAndPitchRatioAndEndsWhenSourceRunsOut()
    {
        var pcm = new float[16];
        for (int f = 0; f < 8; f++) { pcm[f * 2] = f; pcm[f * 2 + 1] = -f; }
        var mixer = new PreviewMixer();
        // 22050 Hz source at 44100 Hz output, pitch ratio 4: two source frames per output frame.
        mixer.TriggerSample(pcm, 2, 22050, 44100, 4.0, 1f, 8);
        var buf = Filled(8, 0f);
        mixer.Mix(buf, 44100);
        // Frames 0, 2, 4, 6 under envelope 0, .5, 1, 1 at half level; the source runs out at frame 4.
        Assert.Equal(new[] { 0f, 0f, 0.5f, -0.5f, 2f, -2f, 3f, -3f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }, buf);

        buf = Filled(8, 0f);
        mixer.Mix(buf, 44100);                                // the voice is over
        // The voice ran out of source during the first call, so its slot is free and nothing more
        // is mixed.
        Assert.All(buf, s => Assert.Equal(0f, s));
    }

    private static float[] Filled(int frames, float value) => Enumerable.Repeat(value, frames * 2).ToArray();

    private sealed class ToleranceComparer : IEqualityComparer<float>
    {
        public bool Equals(float x, float y) => Math.Abs(x - y) < 1e-5f;
        /// <summary>
        /// The hash is constant because values within the tolerance must hash alike. The sequence
        /// comparison here relies only on Equals.
        /// </summary>
        public int GetHashCode(float obj) => 0;
    }
}
