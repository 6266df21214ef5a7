/*
 * Mixes a snapshot of tracks into an interleaved stereo buffer as the transport clock advances.
 * Render splits the output into chunks of at most MaxFrames. Each chunk pulls slices from the
 * clock, and a loop wrap ends a slice. MixSlice sums each track's audio clips and MIDI voices into
 * scratch, runs its processors, applies smoothed volume and pan, and adds the result to the chunk.
 * The chunk then gets a master ramp, the optional limiter and metering. Scratch buffers, the
 * continuity marker, per-track gain state and per-clip voice runtimes all persist across calls, so
 * each render continues the previous one unless a position jump is detected.
 */
namespace EVDELOR.Engine;

/// <summary>
/// Holds reusable scratch and continuity state, so one instance follows one playback stream.
/// </summary>
public sealed class ProjectRenderer
{
    /// <summary>
    /// Size of the chunk and track scratch buffers; Render loops so dest can hold more frames than
    /// this.
    /// </summary>
    public const int MaxFrames = 8192;
    private const double TwoPi = System.Math.PI * 2.0;
    /// <summary>
    /// Converted to samples with integer math and a floor of 8, e.g. 48000 * 8 / 1000 = 384.
    /// </summary>
    private const int StealReleaseMs = 8;
    /// <summary>
    /// Reset on each Render call; set only when the first slice of that call does not continue
    /// where the last rendered slice ended.
    /// </summary>
    public bool BoundaryAtStart { get; private set; }

    /// <summary>
    /// With -1 the next slice is not treated as a jump, so no boundary dip is applied.
    /// </summary>
    public void ResetContinuity() => _renderedUntil = -1;

    /// <summary>
    /// Jumps master and track gains straight to their targets instead of ramping up from silence,
    /// which unprimed state would do.
    /// </summary>
    public void SnapToTargets(RenderSnapshot snap)
    {
        _master = snap.MasterVolume;
        _masterPrimed = true;
        _stealReleaseSamples = Math.Max(8, snap.SampleRate * StealReleaseMs / 1000);
        foreach (var track in snap.Tracks)
        {
            // Automated volume is read at frame 0 here, not at the clock position.
            float target = TargetVolume(track, 0);
            Dsp.EqualPowerPan(track.Pan, out float panL, out float panR);
            track.Gain.CurL = panL * target;
            track.Gain.CurR = panR * target;
            track.Gain.Primed = true;
        }
    }

    /// <summary>
    /// Per-track slice scratch, starting at index 0 for each slice; master processors also reuse it
    /// after all tracks are summed.
    /// </summary>
    private readonly float[] _track = new float[MaxFrames * 2];
    /// <summary>
    /// Mix for the current chunk; slices are written into it at their frame offset.
    /// </summary>
    private readonly float[] _chunk = new float[MaxFrames * 2];
    // Per-32-frame scratch for processor slices that carry param lanes.
    private readonly float[] _fx = new float[32 * 2];
    private readonly MetronomeState _metro = new();
    private float _master = 1f;
    private bool _masterPrimed;
    /// <summary>
    /// Frame just past the last rendered slice, or -1 when unknown.
    /// </summary>
    private long _renderedUntil = -1;
    private int _stealReleaseSamples = 128;
    /// <summary>
    /// Set per Render call; null disables MeasureLevel.
    /// </summary>
    private MeterBank? _meters;

    /// <summary>
    /// dest holds interleaved stereo floats; an odd trailing float is ignored because total is
    /// Length / 2.
    /// </summary>
    public void Render(RenderSnapshot snap, TransportClock clock, Span<float> dest, bool metronome,
        MeterBank? meters = null)
    {
        int total = dest.Length / 2;
        if (total <= 0) return;
        // Frames the clock does not produce stay silent.
        dest.Clear();
        BoundaryAtStart = false;
        _meters = meters;
        // Recomputed per call so a sample rate change in the snapshot takes effect.
        _stealReleaseSamples = Math.Max(8, snap.SampleRate * StealReleaseMs / 1000);
        int done = 0;
        bool first = true;
        while (done < total)
        {
            int chunk = Math.Min(MaxFrames, total - done);
            // Only the first chunk may set BoundaryAtStart.
            int produced = RenderChunk(snap, clock, chunk, metronome, first);
            // A stopped clock produces nothing; the rest of dest is left zeroed and the meters fall
            // over it as over silence.
            if (produced == 0)
            {
                // Slot 0 is the master and slots 1..Tracks.Length the tracks, matching MixSlice's
                // trackIdx + 1.
                for (int slot = 0; slot <= snap.Tracks.Length; slot++)
                    MeasureLevel(slot, 0f, 0f, total - done, snap.SampleRate);
                break;
            }
            _chunk.AsSpan(0, produced * 2).CopyTo(dest.Slice(done * 2, produced * 2));
            done += produced;
            first = false;
        }
    }

    /// <summary>
    /// Pulls slices until the frame count is filled or the clock yields nothing; a loop wrap gives
    /// several slices within one chunk. Returns the frames produced.
    /// </summary>
    private int RenderChunk(RenderSnapshot snap, TransportClock clock, int frames, bool metronome,
        bool firstChunk)
    {
        Array.Clear(_chunk, 0, frames * 2);
        int produced = 0;
        while (produced < frames)
        {
            int slice = clock.NextSlice(frames - produced, out long sliceStart);
            if (slice <= 0) break;
            // E.g. the last slice ended at loop end 96000 and the clock wrapped to 48000, so
            // sliceStart differs and this is a jump.
            bool boundary = _renderedUntil >= 0 && sliceStart != _renderedUntil;
            if (firstChunk && produced == 0 && boundary) BoundaryAtStart = true;
            MixSlice(snap, sliceStart, slice, produced, metronome);
            if (boundary)
                Dip(_chunk, produced, Math.Min(32, Math.Max(1, slice / 8)));
            _renderedUntil = sliceStart + slice;
            produced += slice;
        }
        if (produced == 0) return 0;
        // Master with a 5 ms output ramp: no step.
        float target = snap.MasterVolume;
        float m = Dsp.SmoothAlpha(snap.SampleRate, 0.005f);
        // An unprimed master starts from zero, so the first output fades in.
        if (!_masterPrimed) { _master = 0f; _masterPrimed = true; }
        for (int frame = 0; frame < produced; frame++)
        {
            // One-pole step per frame toward the target, so a volume change never jumps.
            _master += (target - _master) * m;
            _chunk[frame * 2] *= _master;
            _chunk[frame * 2 + 1] *= _master;
        }
        if (snap.Limiter) Dsp.LimitInPlace(_chunk.AsSpan(0, produced * 2));
        // Slot 0 is the master bus (after the master stage and limiter); track
        // slots are measured per track in MixSlice.
        MeasureLevel(0, PeakOf(_chunk, produced), SumOf(_chunk, produced), produced, snap.SampleRate);
        return produced;
    }

    // Peak / sum-of-squares over an interleaved stereo chunk.
    private static float PeakOf(float[] buffer, int frames)
    {
        float peak = 0f;
        int count = frames * 2;
        for (int i = 0; i < count; i++)
        {
            float a = buffer[i] < 0f ? -buffer[i] : buffer[i];
            if (a > peak) peak = a;
        }
        return peak;
    }

    /// <summary>
    /// Sum of squares across both channels; MeasureLevel divides it by frames * 2.
    /// </summary>
    private static float SumOf(float[] buffer, int frames)
    {
        float sum = 0f;
        int count = frames * 2;
        for (int i = 0; i < count; i++) sum += buffer[i] * buffer[i];
        return sum;
    }

    /// <summary>
    /// destFrame is where this slice begins within _chunk; _track always starts at index 0.
    /// </summary>
    private void MixSlice(RenderSnapshot snap, long start, int frames, int destFrame, bool metronome)
    {
        for (int trackIdx = 0; trackIdx < snap.Tracks.Length; trackIdx++)
        {
            var track = snap.Tracks[trackIdx];
            Array.Clear(_track, 0, frames * 2);
            for (int j = 0; j < track.Audio.Length; j++) MixAudioClip(track.Audio[j], start, frames);
            for (int j = 0; j < track.Midi.Length; j++) MixMidi(track.Midi[j], snap.SampleRate, start, frames);
            // Without parameter lanes each processor runs once over the whole slice.
            if (track.Params.Length == 0)
            {
                for (int p = 0; p < track.Processors.Length; p++)
                {
                    // An exception from a processor is swallowed and the mix continues with _track
                    // as the processor left it.
                    try { track.Processors[p].Process(_track, frames); }
                    catch { }
                }
            }
            else
            {
                // Automated processors process in 32-frame slices with a fresh
                // lane evaluation per slice; the control rate is one slice accurate
                // (no per-sample smoothing). Unchanged values are skipped.
                int offset = 0;
                while (offset < frames)
                {
                    int run = Math.Min(32, frames - offset);
                    // Lanes are read at the first frame of each 32-frame run.
                    ApplyParams(track, start + offset);
                    // Processors receive a buffer beginning at the run's first frame, hence the
                    // copy into _fx and back.
                    Array.Copy(_track, offset * 2, _fx, 0, run * 2);
                    for (int p = 0; p < track.Processors.Length; p++)
                    {
                        try { track.Processors[p].Process(_fx, run); }
                        catch { }
                    }
                    Array.Copy(_fx, 0, _track, offset * 2, run * 2);
                    offset += run;
                }
            }
            // Initial gain; with automation the value is re-read per frame below.
            float target = TargetVolume(track, start);
            Dsp.EqualPowerPan(track.Pan, out float panL, out float panR);
            float gainL = panL * target;
            float gainR = panR * target;
            var sg = track.Gain;
            // An unprimed track gain starts at zero and ramps up over about 5 ms.
            if (!sg.Primed) { sg.CurL = 0f; sg.CurR = 0f; sg.Primed = true; }
            float alpha = Dsp.SmoothAlpha(snap.SampleRate, 0.005f);
            // Pan automation re-evaluates the equal-power law per frame while the
            // lane exists (control rate = sample rate, gain already smoothed). A
            // muted track (Audible=false) holds at zero, so skip the reads there.
            bool panAutomated = track.PanAutomation != null && track.Audible;
            int outBase = destFrame * 2;
            // Per-batch peak and energy of the smoothed track output (the mixer meter).
            float peakL = 0f, peakR = 0f;
            float sumSq = 0f;
            for (int f = 0; f < frames; f++)
            {
                // Without automation this is Volume, or 0 for an inaudible track, so a muted track
                // smooths down to silence.
                float automation = target;
                if (track.Automation != null && track.Audible)
                {
                    automation = track.Automation.ValueAt(start + f);
                    // Only negative values are clamped; automation above 1 boosts.
                    if (automation < 0f) automation = 0f;
                }
                if (panAutomated)
                {
                    float pan = track.PanAutomation!.ValueAt(start + f);
                    if (pan < -1f) pan = -1f;
                    else if (pan > 1f) pan = 1f;
                    Dsp.EqualPowerPan(pan, out panL, out panR);
                }
                gainL = panL * automation;
                gainR = panR * automation;
                // Each channel follows its own target through the same one-pole smoother.
                sg.CurL += (gainL - sg.CurL) * alpha;
                sg.CurR += (gainR - sg.CurR) * alpha;
                float l = _track[f * 2] * sg.CurL;
                float r = _track[f * 2 + 1] * sg.CurR;
                _chunk[outBase + f * 2] += l;
                _chunk[outBase + f * 2 + 1] += r;
                float al = l < 0f ? -l : l, ar = r < 0f ? -r : r;
                if (al > peakL) peakL = al;
                if (ar > peakR) peakR = ar;
                sumSq += l * l + r * r;
            }
            // Track meters show the louder channel's peak and energy over both channels, after
            // gain.
            MeasureLevel(trackIdx + 1, peakL > peakR ? peakL : peakR,
                sumSq, frames, snap.SampleRate);
        }
        // Added after the tracks, so master processors, master volume and the limiter also act on
        // the click.
        if (metronome) MixMetronome(snap, start, frames, destFrame);
        // Master processors run in sequence on the chunk region, each copied through _track and
        // back.
        for (int p = 0; p < snap.MasterProcessors.Length; p++)
        {
            int baseIndex = destFrame * 2;
            Array.Copy(_chunk, baseIndex, _track, 0, frames * 2);
            try { snap.MasterProcessors[p].Process(_track, frames); }
            catch { }
            Array.Copy(_track, 0, _chunk, baseIndex, frames * 2);
        }
    }

    // Feed plugin parameter lanes: one curve evaluation per lane per slice, pushed
    // only when the value changed.
    private static void ApplyParams(TrackRender track, long frame)
    {
        var lanes = track.Params;
        var procs = track.Processors;
        for (int i = 0; i < lanes.Length; i++)
        {
            var lane = lanes[i];
            if ((uint)lane.Processor >= (uint)procs.Length || lane.Parameter < 0) continue;
            float value = lane.Curve.ValueAt(frame);
            if (value < 0f) value = 0f;
            else if (value > 1f) value = 1f;
            // Last starts as NaN, which compares unequal to every value, so each lane's first
            // evaluation is always pushed.
            if (value == lane.Last) continue;
            lane.Last = value;
            try { procs[lane.Processor].ApplyAutomation(lane.Parameter, value); }
            catch { }
        }
    }

    // Decaying peak / RMS per meter slot, computed once per mixed batch.
    private void MeasureLevel(int slot, float peak, float sumSq, int frames, int sampleRate)
    {
        var meters = _meters;
        if (meters == null || (uint)slot >= MeterBank.Max || frames <= 0) return;
        // Exponential fall shared by peak and RMS (decay per batch).
        float fallPeak = MathF.Exp(-frames / (float)Math.Max(1, sampleRate) * 6f);
        float held = meters.Peak[slot];
        // Holds the larger of the new peak and the decayed held value.
        meters.Peak[slot] = peak > held * fallPeak ? peak : held * fallPeak;
        float rms = MathF.Sqrt(sumSq / (frames * 2));
        float heldRms = meters.Rms[slot];
        meters.Rms[slot] = rms > heldRms * fallPeak ? rms : heldRms * fallPeak;
        // Clip latches ~1 s, then counts down per batch.
        if (peak >= 0.99f)
        {
            // Hold lasts sampleRate frames, about one second, and is reduced by each later batch
            // below 0.99.
            meters.ClipHold[slot] = sampleRate;
        }
        else if (meters.ClipHold[slot] > 0)
        {
            int left = meters.ClipHold[slot] - frames;
            meters.ClipHold[slot] = left > 0 ? left : 0;
        }
    }

    // 0 → sustain with exponential decay → release to zero; the release out-ramps
    // any sustain level so hard cuts never click.
    private static float Adsr(SynthVoice v, long nt, int sampleRate)
    {
        float env;
        if (nt < v.Attack)
        {
            env = (float)nt / Math.Max(1L, v.Attack);
        }
        else
        {
            double decay = Math.Exp(-((nt - v.Attack) / (double)Math.Max(1, sampleRate)
                / v.DecaySeconds));
            env = (float)(v.Sustain + (1.0 - v.Sustain) * decay);
        }
        long remaining = v.NoteLen - nt;
        if (remaining < v.ReleaseSamples)
            env *= Math.Max(0L, remaining) / (float)Math.Max(1L, v.ReleaseSamples);
        return env;
    }

    /// <summary>
    /// phase is in radians; p is its position within one cycle in [0, 1).
    /// </summary>
    private static float Oscillator(int wave, double phase)
    {
        double p = phase / TwoPi;
        p -= Math.Floor(p);
        switch (wave)
        {
            case 1: return p < 0.5 ? 1f : -1f;                       // square
            case 2: return (float)Math.Sin(phase);                   // sine
            // Triangle runs from -1 at p = 0 to +1 at p = 0.5 and back.
            case 3: return (float)(p < 0.5 ? p * 4 - 1 : 3 - p * 4); // triangle
            default: return (float)(p * 2 - 1);                      // saw
        }
    }

    /// <summary>
    /// Automation replaces Volume entirely and is clamped only below zero.
    /// </summary>
    private static float TargetVolume(TrackRender track, long frame)
    {
        if (!track.Audible) return 0f;
        if (track.Automation != null) return Math.Max(0f, track.Automation.ValueAt(frame));
        return track.Volume;
    }

    /// <summary>
    /// Pcm is read as interleaved stereo; clipFrame is the slice start relative to the clip's first
    /// frame.
    /// </summary>
    private void MixAudioClip(AudioClipRender clip, long start, int frames)
    {
        int total = clip.Pcm.Length / 2;
        if (total <= 0) return;
        long clipFrame = start - clip.StartFrame;
        for (int f = 0; f < frames; f++)
        {
            long cf = clipFrame + f;
            // The unsigned compare skips both frames before the clip (negative cf) and frames past
            // its end.
            if ((ulong)cf >= (ulong)total) continue;
            float env = 1f;
            if (clip.FadeInFrames > 0 && cf < clip.FadeInFrames)
                env *= cf / (float)clip.FadeInFrames;
            // Fade-out reaches 1/FadeOutFrames on the last frame, e.g. total 1000 and fade 100
            // give 1.0 at cf 900 and 0.01 at cf 999.
            if (clip.FadeOutFrames > 0)
            {
                long outStart = total - clip.FadeOutFrames;
                if (cf >= outStart)
                    env *= Math.Max(0L, total - cf) / (float)Math.Max(1, clip.FadeOutFrames);
            }
            int pcm = (int)cf * 2;
            _track[f * 2] += clip.Pcm[pcm] * env;
            _track[f * 2 + 1] += clip.Pcm[pcm + 1] * env;
        }
    }

    /// <summary>
    /// Voice state lives in clip.Runtime and carries across calls, so contiguous slices continue
    /// sounding voices.
    /// </summary>
    private void MixMidi(MidiClipRender clip, int sampleRate, long start, int frames)
    {
        var rt = clip.Runtime;
        long end = start + frames;
        // (Re)positioning: seek, loop wrap, or content change.
        if (rt.AppliedStamp != clip.ContentStamp || rt.ExpectedFrame != start)
            Resync(clip, rt, start, sampleRate);
        var notes = clip.Notes;
        // The scan stops at the first note starting at or after end, so notes are expected in
        // StartFrame order; notes that already ended are passed over.
        while (rt.NextNote < notes.Length && notes[rt.NextNote].StartFrame < end)
        {
            var n = notes[rt.NextNote];
            if (n.EndFrame > start)
            {
                // Already sounding? Sample-accurate prefill.
                long prefill = start > n.StartFrame ? start - n.StartFrame : 0;
                StartVoice(clip, rt, n, prefill, sampleRate);
            }
            rt.NextNote++;
        }
        // 20 ms fixed note-end release, e.g. 960 samples at 48000 Hz.
        long releaseSamples = (long)(0.020 * sampleRate);
        for (int f = 0; f < frames; f++)
        {
            long nt = start + f;
            float l = 0f, r = 0f;
            // Iterating downward keeps RemoveActive's swap-with-last from skipping a voice,
            // because the moved entry was already visited.
            for (int a = rt.ActiveCount - 1; a >= 0; a--)
            {
                var v = rt.Voices[rt.Active[a]];
                // A voice ends at its note end, or for a stolen voice when its release countdown
                // runs out.
                if (!v.Releasing && nt >= v.EndFrame || v.Releasing && v.ReleaseLeft <= 0)
                {
                    RemoveActive(rt, a);
                    continue;
                }
                long n = nt - v.StartFrame;
                // A voice started for later in this slice stays silent until its start frame.
                if (n < 0) continue;
                float env;
                if (v.Sampler)
                {
                    long left = v.NoteLen - n;
                    float release = left < releaseSamples
                        ? Math.Max(0L, left) / (float)Math.Max(1L, releaseSamples) : 1f;
                    // Sampler voices use a 2 ms attack and the 20 ms end release.
                    long attack = Math.Max(1L, (long)(0.002 * sampleRate));
                    float attackEnv = n < attack ? (float)n / attack : 1f;
                    env = release * attackEnv;
                }
                else if (v.Adsr)
                {
                    env = Adsr(v, n, sampleRate);
                }
                else
                {
                    // Default voices use the 5 ms attack set in StartVoice, then exponential decay
                    // at DecayRate per second, then the end release.
                    double attackEnv = n < v.Attack
                        ? n / (double)Math.Max(1L, v.Attack)
                        : Math.Exp(-(n - v.Attack) / (double)sampleRate * v.DecayRate);
                    long left = v.NoteLen - n;
                    if (left < releaseSamples) attackEnv *= Math.Max(0L, left) / (double)Math.Max(1L, releaseSamples);
                    env = (float)attackEnv;
                }
                if (v.Releasing)
                {
                    // A stolen voice fades linearly over the steal release on top of its own
                    // envelope.
                    env *= v.ReleaseLeft / (float)Math.Max(1, _stealReleaseSamples);
                    v.ReleaseLeft--;
                }
                if (v.Sampler)
                {
                    if (v.Data != null && v.Data.Length > 0 && v.Channels > 0)
                    {
                        int frameCount = v.Data.Length / v.Channels;
                        // Read position is truncated to a frame index without interpolation; mono
                        // samples feed both channels.
                        int index = (int)v.ReadPos;
                        if ((uint)index < (uint)frameCount)
                        {
                            int i = index * v.Channels;
                            float left = v.Data[i];
                            float right = v.Channels > 1 ? v.Data[i + 1] : left;
                            float amp = env * v.Velocity * 0.5f;
                            l += left * amp;
                            r += right * amp;
                        }
                        // ReadPos keeps advancing past the end, so the voice is silent there until
                        // it is removed.
                        v.ReadPos += v.ReadInc;
                    }
                }
                else if (v.Adsr)
                {
                    float osc = Oscillator(v.Wave, v.P0);
                    // SVF lowpass (Chamberlin form): coefficient 0.02..0.52,
                    // damping 1/(0.3..4.3).
                    float low = v.Filt;
                    float band = v.FiltBand;
                    // Cutoff is clamped to 0..1 in StartVoice, so this is 0.02..0.52. Resonance 0
                    // gives damping 1/0.3 ≈ 3.3 and 1 gives 1/4.3 ≈ 0.23, so higher resonance
                    // damps less.
                    float coefficient = 0.02f + v.Cutoff * 0.5f;
                    if (coefficient > 0.95f) coefficient = 0.95f;
                    float q = 1f / (0.3f + v.Resonance * 4f);
                    float high = osc - low - q * band;
                    band += coefficient * high;
                    low += coefficient * band;
                    v.Filt = low;
                    v.FiltBand = band;
                    float sample = low * env * v.Velocity * 0.15f;
                    l += sample;
                    r += sample;
                    v.P0 += v.I0;
                    if (v.P0 >= TwoPi) v.P0 -= TwoPi;
                }
                else
                {
                    // Fundamental plus 2x and 3x partials weighted 0.6, 0.2 and 0.1.
                    float sample = (float)((Math.Sin(v.P0) * 0.6
                                            + Math.Sin(v.P1) * 0.2
                                            + Math.Sin(v.P2) * 0.1) * env * v.Velocity * 0.15f);
                    l += sample; r += sample;
                    v.P0 += v.I0; if (v.P0 >= TwoPi) v.P0 -= TwoPi;
                    v.P1 += v.I1; if (v.P1 >= TwoPi) v.P1 -= TwoPi;
                    v.P2 += v.I2; if (v.P2 >= TwoPi) v.P2 -= TwoPi;
                }
            }
            _track[f * 2] += l;
            _track[f * 2 + 1] += r;
        }
        // A next call starting at end continues without a resync.
        rt.ExpectedFrame = end;
    }

    // Rebuild the runtime from the clip at the given frame: release everything,
    // then sync to whatever this start frame should already be sounding.
    private void Resync(MidiClipRender clip, MidiRuntime rt, long frame, int sampleRate)
    {
        rt.ActiveCount = 0;
        for (int i = 0; i < rt.Voices.Length; i++) rt.Voices[i].Used = false;
        rt.NextNote = 0;
        var notes = clip.Notes;
        while (rt.NextNote < notes.Length && notes[rt.NextNote].EndFrame <= frame) rt.NextNote++;
        int scan = rt.NextNote;
        while (scan < notes.Length && notes[scan].StartFrame <= frame)
        {
            var n = notes[scan];
            if (n.EndFrame > frame) StartVoice(clip, rt, n, frame - n.StartFrame, sampleRate);
            scan++;
        }
        rt.NextNote = scan;
        rt.AppliedStamp = clip.ContentStamp;
        rt.ExpectedFrame = frame;
    }

    private void StartVoice(MidiClipRender clip, MidiRuntime rt, MidiNoteRender n, long prefill,
        int sampleRate)
    {
        if (prefill < 0) prefill = 0;
        // Copies each active voice's releasing flag and start frame into the arrays the steal
        // selection reads; a negative result means nothing is stolen.
        SyncActiveFlags(rt);
        int steal = Dsp.SelectStealIndex(rt.ReleasingFlags, rt.StartFrames, rt.ActiveCount);
        if (steal >= 0)
        {
            var stolen = rt.Voices[rt.Active[steal]];
            // The stolen voice stays in Active and fades over the steal release; the new note
            // still needs a free slot.
            stolen.Releasing = true;
            stolen.ReleaseLeft = _stealReleaseSamples;
            stolen.ReleaseGain = 1f;
        }
        // A stolen voice keeps sounding until its short release ends.
        int index = -1;
        for (int i = 0; i < rt.Voices.Length; i++)
            if (!rt.Voices[i].Used) { index = i; break; }
        if (index < 0)
        {
            // Pool exhausted: reclaim the voice nearest completing its release.
            int best = 0, bestLeft = int.MaxValue;
            for (int a = 0; a < rt.ActiveCount; a++)
            {
                var v = rt.Voices[rt.Active[a]];
                // If no active voice is releasing, best stays 0 and the first active entry is
                // removed.
                if (v.Releasing && v.ReleaseLeft < bestLeft) { bestLeft = v.ReleaseLeft; best = a; }
            }
            if (rt.ActiveCount > 0)
            {
                RemoveActive(rt, best);
                for (int i = 0; i < rt.Voices.Length; i++)
                    if (!rt.Voices[i].Used) { index = i; break; }
            }
        }
        // If no slot could be freed the note is dropped.
        if (index < 0 || rt.ActiveCount >= MidiRuntime.Pool) return;
        var voice = rt.Voices[index];
        voice.Used = true;
        voice.Releasing = false;
        voice.ReleaseLeft = 0;
        voice.ReleaseGain = 1f;
        voice.StartFrame = n.StartFrame;
        voice.EndFrame = n.EndFrame;
        // At least 1 so envelope divisions never divide by zero.
        voice.NoteLen = Math.Max(1, n.EndFrame - n.StartFrame);
        voice.Velocity = n.Velocity;
        // 5 ms default attack; the synth branch replaces it.
        voice.Attack = Math.Max(1L, (long)(0.005 * sampleRate));
        voice.Adsr = false;
        // Sampler first when enabled and a sample matches, then the synth program, then the
        // additive sine voice.
        if (clip.UseSampler && TryPickSample(clip, n, sampleRate, out var data, out int ch, out double inc))
        {
            voice.Sampler = true;
            voice.Data = data;
            voice.Channels = ch;
            voice.ReadInc = inc;
            voice.ReadPos = prefill * inc;
        }
        else if (clip.Synth.Active)
        {
            voice.Sampler = false;
            voice.Data = null;
            voice.Adsr = true;
            voice.Wave = clip.Synth.Wave;
            voice.Cutoff = clip.Synth.Cutoff < 0f ? 0f : clip.Synth.Cutoff > 1f ? 1f : clip.Synth.Cutoff;
            voice.Resonance = clip.Synth.Resonance < 0f ? 0f : clip.Synth.Resonance > 1f ? 1f : clip.Synth.Resonance;
            voice.Sustain = clip.Synth.Sustain < 0f ? 0f : clip.Synth.Sustain > 1f ? 1f : clip.Synth.Sustain;
            // Synth attack and release are in seconds and converted to samples.
            voice.Attack = Math.Max(1L, (long)(clip.Synth.Attack * sampleRate));
            voice.DecaySeconds = clip.Synth.Decay < 0.001f ? 0.001f : clip.Synth.Decay;
            voice.ReleaseSamples = Math.Max(1L, (long)(clip.Synth.Release * sampleRate));
            voice.Filt = 0f;
            voice.FiltBand = 0f;
            voice.I0 = TwoPi * n.Frequency / sampleRate;
            // Phase advanced by prefill, kept in [0, 2π).
            voice.P0 = Wrap(voice.I0 * prefill);
        }
        else
        {
            voice.Sampler = false;
            voice.Data = null;
            // Higher notes decay faster, e.g. 440 Hz gives 1.94 per second.
            voice.DecayRate = 1.5 + n.Frequency / 1000.0;
            voice.I0 = TwoPi * n.Frequency / sampleRate;
            voice.I1 = voice.I0 * 2;
            voice.I2 = voice.I0 * 3;
            voice.P0 = Wrap(voice.I0 * prefill);
            voice.P1 = Wrap(voice.I1 * prefill);
            voice.P2 = Wrap(voice.I2 * prefill);
        }
        rt.Active[rt.ActiveCount++] = index;
    }

    // Stored mapped PCM: drums pick by exact pitch (else the clip sample); the
    // sample is pitched around middle C. Returns false when neither exists.
    private static bool TryPickSample(MidiClipRender clip, MidiNoteRender note, int outputRate,
        out float[] data, out int channels, out double inc)
    {
        int rate = Math.Max(1, outputRate);
        for (int i = 0; i < clip.Drums.Length; i++)
        {
            var d = clip.Drums[i];
            if (d.Pitch == note.Pitch && d.Pcm.Length > 0)
            {
                data = d.Pcm;
                channels = Math.Max(1, d.Channels);
                inc = Math.Max(1, d.SampleRate) / (double)rate;
                return true;
            }
        }
        if (clip.SamplePcm != null && clip.SamplePcm.Length > 0)
        {
            data = clip.SamplePcm;
            channels = Math.Max(1, clip.SampleChannels);
            double ratio = note.PitchRatio > 0 ? note.PitchRatio : Math.Pow(2, (note.Pitch - 60) / 12.0);
            inc = Math.Max(1, clip.SampleRate) / (double)rate * ratio;
            return true;
        }
        data = Array.Empty<float>();
        channels = 1;
        inc = 1;
        return false;
    }

    private static void SyncActiveFlags(MidiRuntime rt)
    {
        for (int i = 0; i < rt.ActiveCount; i++)
        {
            var v = rt.Voices[rt.Active[i]];
            rt.ReleasingFlags[i] = v.Releasing ? 1 : 0;
            rt.StartFrames[i] = v.StartFrame;
        }
    }

    /// <summary>
    /// Swap-remove: the last active entry fills the gap, so Active order is not preserved.
    /// </summary>
    private static void RemoveActive(MidiRuntime rt, int activeIndex)
    {
        int voiceIndex = rt.Active[activeIndex];
        rt.Voices[voiceIndex].Used = false;
        rt.Voices[voiceIndex].Releasing = false;
        int last = rt.ActiveCount - 1;
        rt.Active[activeIndex] = rt.Active[last];
        rt.ActiveCount = last;
    }

    private static double Wrap(double phase)
    {
        // % keeps the sign of negative phases, hence the correction.
        phase %= TwoPi;
        return phase < 0 ? phase + TwoPi : phase;
    }

    /// <summary>
    /// Click state persists across slices, so a click crossing a slice boundary keeps playing; a
    /// new beat restarts it.
    /// </summary>
    private void MixMetronome(RenderSnapshot snap, long start, int frames, int destFrame)
    {
        double spb = MetronomeMath.SamplesPerBeat(snap.TempoBpm, snap.SampleRate);
        int sampleRate = snap.SampleRate;
        for (int f = 0; f < frames; f++)
        {
            if (MetronomeMath.IsClick(start + f, spb, out bool accent))
                _metro.Trigger(sampleRate, accent);
            float v = _metro.Next(sampleRate);
            int i = (destFrame + f) * 2;
            _chunk[i] += v;
            _chunk[i + 1] += v;
        }
    }

    /// <summary>
    /// Ramps 1→0 across the width frames before frame and 0→1 across the width frames from it,
    /// capped at 128; both sides reach zero near the join.
    /// </summary>
    private static void Dip(float[] buffer, int frame, int width)
    {
        width = Math.Min(width, 128);
        // E.g. width 4 scales the frames before the join by 0.75, 0.5, 0.25, 0 and those from it
        // by 0, 0.25, 0.5, 0.75.
        for (int i = 0; i < width; i++)
        {
            int left = frame - width + i;
            if (left >= 0)
            {
                float g = (width - 1 - i) / (float)width;
                buffer[left * 2] *= g;
                buffer[left * 2 + 1] *= g;
            }
            int right = frame + i;
            if (right * 2 + 1 < buffer.Length)
            {
                float g = i / (float)width;
                buffer[right * 2] *= g;
                buffer[right * 2 + 1] *= g;
            }
        }
    }

    /// <summary>
    /// A 30 ms sine burst whose envelope falls from 1 toward e^-15; accented beats use 1500 Hz,
    /// others 1000 Hz.
    /// </summary>
    private sealed class MetronomeState
    {
        public int Remaining;
        public int Phase;
        public int Length;
        public float Freq = 1000;

        public void Trigger(int sampleRate, bool accent)
        {
            Length = Math.Max(1, (int)(sampleRate * 0.030));
            Remaining = Length;
            Phase = 0;
            Freq = accent ? 1500 : 1000;
        }

        public float Next(int sampleRate)
        {
            if (Remaining <= 0 || Length <= 0) return 0;
            double env = Math.Exp(-(1.0 - Remaining / (double)Length) * 15.0);
            float s = (float)(Math.Sin(TwoPi * Freq * Phase / sampleRate) * env * 0.15);
            Phase++;
            Remaining--;
            return s;
        }
    }
}

/// <summary>
/// Per-track smoothed gain kept across renders; Primed false makes MixSlice start it from zero.
/// </summary>
public sealed class SmoothGain
{
    public float CurL;
    public float CurR;
    public bool Primed;
}

/// <summary>
/// StartFrame is the timeline frame of the first PCM frame; Pcm is read as interleaved stereo.
/// </summary>
public sealed class AudioClipRender
{
    public long StartFrame;
    public float[] Pcm = Array.Empty<float>();
    public int FadeInFrames;
    public int FadeOutFrames;
}

public readonly struct MidiNoteRender
{
    public long StartFrame { get; init; }
    public long EndFrame { get; init; }
    public int Pitch { get; init; }
    public float Velocity { get; init; }
    public double Frequency { get; init; }
    /// <summary>
    /// A value of zero or below makes the sampler derive the ratio from Pitch.
    /// </summary>
    public double PitchRatio { get; init; }
}

public sealed class DrumSample
{
    public int Pitch;
    public float[] Pcm = Array.Empty<float>();
    public int Channels = 1;
    public int SampleRate = 44100;
}

/// <summary>
/// Active lists indexes into Voices for the first ActiveCount entries. The initial AppliedStamp and
/// ExpectedFrame make the first MixMidi call resync.
/// </summary>
public sealed class MidiRuntime
{
    public const int Pool = 40;
    public readonly SynthVoice[] Voices = new SynthVoice[Pool];
    public readonly int[] Active = new int[Pool];
    public readonly int[] ReleasingFlags = new int[Pool];
    public readonly long[] StartFrames = new long[Pool];
    public int ActiveCount;
    public int NextNote;
    public int AppliedStamp = int.MinValue;
    public long ExpectedFrame = -1;

    public MidiRuntime()
    {
        for (int i = 0; i < Voices.Length; i++) Voices[i] = new SynthVoice();
    }
}

public sealed class SynthVoice
{
    public bool Used;
    public bool Releasing;
    public int ReleaseLeft;
    public float ReleaseGain = 1f;
    /// <summary>
    /// Oscillator phases and their per-sample increments in radians.
    /// </summary>
    public double P0, P1, P2;
    public double I0, I1, I2;
    public long StartFrame;
    public long EndFrame;
    public long NoteLen;
    public long Attack;
    public float Velocity;
    public double DecayRate;
    public bool Adsr;
    public int Wave;
    public float Cutoff;
    public float Resonance;
    public float Sustain;
    public float Filt;
    public float FiltBand;
    public long ReleaseSamples;
    public double DecaySeconds;
    public double ReadPos;
    public double ReadInc;
    public float[]? Data;
    public int Channels = 1;
    public bool Sampler;
}

public sealed class MidiClipRender
{
    public long StartFrame;
    public long EndFrame;
    public MidiNoteRender[] Notes = Array.Empty<MidiNoteRender>();
    public int ContentStamp;
    public bool UseSampler;
    public float[]? SamplePcm;
    public int SampleChannels = 1;
    public int SampleRate = 44100;
    public DrumSample[] Drums = Array.Empty<DrumSample>();
    public SynthProgram Synth;
    public string Key = "";
    /// <summary>
    /// Per-clip voice state; changing ContentStamp forces a resync.
    /// </summary>
    public MidiRuntime Runtime = new();
}

/// <summary>
/// One automated plugin parameter: the processor's list index, the parameter id,
/// and the curve.
/// </summary>
public sealed class ParamLane
{
    public int Processor;
    public int Parameter;
    public AutomationCurve Curve = new();
    public float Last = float.NaN;
}

/// <summary>
/// Bars holds ascending breakpoints in bars, with Values matching them; frames convert to bars
/// through SamplesPerBar.
/// </summary>
public sealed class AutomationCurve
{
    public double[] Bars = Array.Empty<double>();
    public float[] Values = Array.Empty<float>();
    public double SamplesPerBar = 1;

    public float ValueAt(long frame)
    {
        // An empty curve reads as 1.
        if (Bars.Length == 0) return 1f;
        double bar = frame / Math.Max(1e-9, SamplesPerBar);
        if (bar <= Bars[0]) return Values[0];
        if (bar >= Bars[^1]) return Values[^1];
        for (int i = 0; i < Bars.Length - 1; i++)
        {
            if (bar >= Bars[i] && bar <= Bars[i + 1])
            {
                double span = Bars[i + 1] - Bars[i];
                if (span <= 1e-9) return Values[i];
                // Linear interpolation, e.g. Bars [0, 2], Values [0, 1], SamplesPerBar 1000 and
                // frame 500 give bar 0.5 and value 0.25.
                double t = (bar - Bars[i]) / span;
                return (float)(Values[i] + (Values[i + 1] - Values[i]) * t);
            }
        }
        return Values[^1];
    }
}

public sealed class TrackRender
{
    public string Id = "";
    public float Volume = 1f;
    public float Pan;
    public bool Audible = true;
    public AutomationCurve? Automation;
    public AutomationCurve? PanAutomation;
    public ParamLane[] Params = Array.Empty<ParamLane>();
    public IRealtimeProcessor[] Processors = Array.Empty<IRealtimeProcessor>();
    public AudioClipRender[] Audio = Array.Empty<AudioClipRender>();
    public MidiClipRender[] Midi = Array.Empty<MidiClipRender>();
    public SmoothGain Gain = new();
}

public sealed class RenderSnapshot
{
    public int Generation;
    public int SampleRate = 44100;
    public double TempoBpm = 120;
    public float MasterVolume = 1f;
    public bool Limiter = true;
    public bool Metronome;
    public TrackRender[] Tracks = Array.Empty<TrackRender>();
    public IRealtimeProcessor[] MasterProcessors = Array.Empty<IRealtimeProcessor>();
}
