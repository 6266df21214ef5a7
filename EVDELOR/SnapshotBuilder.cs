/*
 * Builds a RenderSnapshot from a PlaylistProject. Overlapping clips on a track are resolved so
 * that later clips hide earlier ones, bar positions become sample frames, audio clip and sampler
 * PCM are decoded and cached, MIDI notes become frame-timed notes, and track and master plug-ins
 * are bound through a caller-supplied delegate. Gain smoothers and MIDI runtimes persist across
 * builds by track id and clip key for live use, while offline builds get fresh ones. VstSlot runs
 * a VST3 plug-in on interleaved stereo buffers and crossfades between dry and processed sound when
 * the plug-in is toggled.
 */
using System.IO;
using System.Windows;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using EVDELOR.Engine;

namespace EVDELOR;

/// <summary>
/// Converts the interleaved stereo buffer into the planar per-channel arrays the wrapper expects,
/// then writes the result back. When the plug-in is switched on or off, it fades between the dry
/// and processed sound instead of switching abruptly.
/// </summary>
internal sealed class VstSlot : IRealtimeProcessor
{
    private readonly OwnVST3Host.ThreadedVst3Wrapper _vst;
    private readonly PluginState _state;
    /// <summary>
    /// Planar left and right scratch buffers, each sized to maxFrames so processing allocates
    /// nothing.
    /// </summary>
    private readonly float[][] _in, _out;
    /// <summary>
    /// Interleaved copy of the input, taken only while a fade or bypass needs the dry signal.
    /// </summary>
    private readonly float[] _dry;
    private readonly int _maxFrames;
    /// <summary>
    /// Crossfade position from 0 (all dry) to 1 (all processed).
    /// </summary>
    private float _wet;

    public VstSlot(OwnVST3Host.ThreadedVst3Wrapper vst, PluginState state, int maxFrames)
    {
        _vst = vst;
        _state = state;
        _maxFrames = maxFrames;
        _in = new[] { new float[maxFrames], new float[maxFrames] };
        _out = new[] { new float[maxFrames], new float[maxFrames] };
        _dry = new float[maxFrames * 2];
        // Starting at the target value means the first block after construction does not fade in.
        _wet = state.IsEnabled ? 1f : 0f;
    }

    /// <summary>
    /// A negative parameter index means no parameter and is ignored. The value is clamped to 0..1,
    /// and any exception from the plug-in is swallowed so it does not escape.
    /// </summary>
    public void ApplyAutomation(int parameter, float normalized)
    {
        if (parameter < 0) return;
        float v = normalized < 0f ? 0f : normalized > 1f ? 1f : normalized;
        try { _vst.SetParameter(parameter, v); } catch { }
    }

    public void Process(float[] buffer, int frames)
    {
        // Frames beyond the scratch capacity are left unprocessed in the buffer.
        if (frames > _maxFrames) frames = _maxFrames;
        // The slot is disabled and fully faded out, so the buffer passes through untouched.
        if (!_state.IsEnabled && _wet <= 0.001f) { _wet = 0f; return; }
        if (!_vst.IsReady) return;
        int total = frames * 2;
        // The dry copy is needed while the fade is in progress, and for the whole time the plug-in
        // is disabled, because it is fading out.
        bool needsDry = _wet < 0.999f || !_state.IsEnabled;
        if (needsDry) Array.Copy(buffer, _dry, total);
        for (int i = 0; i < frames; i++)
        {
            _in[0][i] = buffer[i * 2];
            _in[1][i] = buffer[i * 2 + 1];
        }
        bool ok = false;
        // On failure or an exception, the buffer ends up holding its input.
        try { ok = _vst.ProcessAudio(_in, _out, 2, frames); } catch { ok = false; }
        if (!ok)
        {
            if (needsDry) Array.Copy(_dry, buffer, total);
            return;
        }
        for (int i = 0; i < frames; i++)
        {
            buffer[i * 2] = _out[0][i];
            buffer[i * 2 + 1] = _out[1][i];
        }
        // The slot is enabled and already fully wet, so the processed output stands as it is.
        if (!needsDry)
        {
            _wet = 1f;
            return;
        }
        float target = _state.IsEnabled ? 1f : 0f;
        // A one-pole fade moves _wet 2% of the remaining distance each frame. Going from 0 toward
        // 1 gives 0.02 after one frame and 0.0396 after two, and it comes within 0.001 of the
        // target after about 342 frames, roughly 7.8 ms at 44100 Hz.
        for (int i = 0; i < frames; i++)
        {
            _wet += (target - _wet) * 0.02f;
            float dryMix = 1f - _wet;
            buffer[i * 2] = _dry[i * 2] * dryMix + buffer[i * 2] * _wet;
            buffer[i * 2 + 1] = _dry[i * 2 + 1] * dryMix + buffer[i * 2 + 1] * _wet;
        }
    }
}

internal sealed class SnapshotBuilder
{
    /// <summary>
    /// Decoded clip PCM, keyed by path, modification time and every decode setting.
    /// </summary>
    private readonly Dictionary<string, float[]> _clipCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Whole sample files as (interleaved PCM, channel count, sample rate), keyed by path and
    /// modification time.
    /// </summary>
    private readonly Dictionary<string, (float[], int, int)> _sampleCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SmoothGain> _gains = new(StringComparer.Ordinal);
    private readonly Dictionary<string, MidiRuntime> _midi = new(StringComparer.Ordinal);
    /// <summary>
    /// Incremented on each Build, so every snapshot carries a new Generation.
    /// </summary>
    private int _generation;

    /// <summary>
    /// When onlyClips is given, only those clips and their tracks are rendered, and the timeline is
    /// shifted so the earliest selected clip begins at frame 0. Plug-ins for which bind returns
    /// null are left out.
    /// </summary>
    public RenderSnapshot Build(PlaylistProject project,
                                IReadOnlyList<PlaylistClip>? onlyClips,
                                bool applyMuteSolo,
                                bool metronome, bool limiter,
                                bool offline, int sampleRate,
                                Func<PluginState, bool, IRealtimeProcessor?> bind)
    {
        // Any rate other than 48000 falls back to 44100.
        sampleRate = sampleRate == 48000 ? 48000 : 44100;
        // Tempo is held at 1 BPM or more so the seconds-per-bar division cannot blow up.
        double tempo = Math.Max(1, project.TempoBpm);
        // Four beats per bar: at 120 BPM a bar is 2 s, which is 88200 frames at 44100 Hz.
        double spBar = 240.0 / tempo;
        double spBarOut = spBar * sampleRate;
        var clips = onlyClips ?? project.Clips;
        // Bars are 1-based. A full render starts at bar 1, so startFrame is 0. An empty onlyClips
        // list also gives bar 1.
        double minBar = onlyClips != null && onlyClips.Count > 0
            ? onlyClips.Min(c => c.StartBar) : 1;
        long startFrame = (long)((minBar - 1) * spBarOut);

        bool anySolo = applyMuteSolo && project.Tracks.Any(t => t.IsSolo);
        var tracks = new List<TrackRender>(project.Tracks.Count);
        foreach (var track in project.Tracks)
        {
            // All() is true on an empty sequence, so an empty onlyClips list skips every track.
            if (onlyClips != null && clips.All(c => c.TrackId != track.Id)) continue;
            // With mute/solo applied, a track is audible only if it is unmuted and either no track
            // is soloed or it is soloed itself.
            bool audible = !applyMuteSolo || (!track.IsMuted && (!anySolo || track.IsSolo));

            var rendered = GetRenderedClips(
                clips.Where(c => c.TrackId == track.Id).ToList(), tempo);

            var audio = new List<AudioClipRender>();
            var midi = new List<MidiClipRender>();
            foreach (var clip in rendered)
            {
            // Frame offset from the render start: a clip at bar 3 at 120 BPM and 44100 Hz starts
            // at 2 × 88200 = 176400.
            long sFrame = (long)((clip.StartBar - 1) * spBarOut) - startFrame;
                if (clip.IsMidi)
                {
                    if (clip.MidiNotes.Count == 0) continue;
                    var notes = new MidiNoteRender[clip.MidiNotes.Count];
                    for (int i = 0; i < clip.MidiNotes.Count; i++)
                    {
                        var n = clip.MidiNotes[i];
                        // Note bars are relative to the clip's own start, since GetRenderedClips
                        // shifts them per piece.
                        long ns = sFrame + (long)(n.StartBar * spBarOut);
                        long ne = sFrame + (long)((n.StartBar + n.LengthBars) * spBarOut);
                        // A negative note length collapses to zero frames.
                        if (ne < ns) ne = ns;
                        // Frequency is equal temperament with pitch 69 at 440 Hz. PitchRatio is
                        // the playback rate relative to pitch 60 for sampler playback, so pitch 72
                        // gives 2.0.
                        notes[i] = new MidiNoteRender
                        {
                            StartFrame = ns, EndFrame = ne, Pitch = n.Pitch,
                            Velocity = n.Velocity / 127f,
                            Frequency = 440.0 * Math.Pow(2.0, (n.Pitch - 69) / 12.0),
                            PitchRatio = Math.Pow(2.0, (n.Pitch - 60) / 12.0)
                        };
                    }
                    Array.Sort(notes, (a, b) => a.StartFrame.CompareTo(b.StartFrame));

                    // The sampler is used only for a non-synth instrument that has an existing
                    // sampler file or at least one drum-kit entry.
                    bool useSampler = track.Instrument != "synth"
                        && ((!string.IsNullOrEmpty(track.SamplerPath)
                             && System.IO.File.Exists(track.SamplerPath))
                            || track.DrumKit.Count > 0);
                    // The key includes the start frame, so separate pieces of one split clip get
                    // separate runtimes.
                    var mc = new MidiClipRender
                    {
                        Key = clip.Id + ":" + sFrame,
                        StartFrame = sFrame,
                        EndFrame = sFrame + (long)(clip.LengthBars * spBarOut),
                        Notes = notes,
                        ContentStamp = Stamp(notes),
                        UseSampler = useSampler,
                        SampleRate = sampleRate,
                        Synth = track.Instrument == "synth"
                            ? ProgramFrom(track.Patch) : default
                    };
                    // Live builds reuse the runtime stored under the same key from earlier builds.
                    // Offline renders start from a fresh one.
                    mc.Runtime = offline ? new MidiRuntime() : RuntimeFor(clip.Id + ":" + sFrame);
                    // AttachSamples replaces SampleRate with the sampler file's own rate when one
                    // is loaded.
                    if (useSampler) AttachSamples(mc, track, sampleRate);
                    midi.Add(mc);
                }
                else
                {
                    string srcPath = clip.SourcePath;
                    // A clip whose source file is missing is skipped without raising an error.
                    if (string.IsNullOrWhiteSpace(srcPath) || !System.IO.File.Exists(srcPath)) continue;
                    double playbackSpeed = WarpMath.PlaybackSpeed(clip.Warp, clip.OriginalBpm, tempo);
                    // The duration is floored at 10 ms so the decode always has some length.
                    double renderDuration = Math.Max(0.01, clip.LengthBars * spBar);
                    var pcm = CachedClip(srcPath, clip.SourceOffsetSeconds, renderDuration,
                                         playbackSpeed, clip.IsReversed, sampleRate);
                    audio.Add(new AudioClipRender
                    {
                        StartFrame = sFrame, Pcm = pcm,
                        FadeInFrames = (int)(clip.FadeInSeconds * sampleRate),
                        FadeOutFrames = (int)(clip.FadeOutSeconds * sampleRate)
                    });
                }
            }

            // Plug-ins that bind to null are dropped, so positions in this list may differ from
            // positions in track.Plugins. Parameter lanes index this list.
            var bound = new List<(PluginState State, IRealtimeProcessor Proc)>();
            foreach (var p in track.Plugins)
            {
                var proc = bind(p, offline);
                if (proc != null) bound.Add((p, proc));
            }

            // Automation bars are made relative to minBar so they line up with the shifted clip
            // frames.
            tracks.Add(new TrackRender
            {
                Id = track.Id,
                Volume = track.Volume, Pan = track.Pan, Audible = audible,
                Automation = ToCurve(track.VolumeAutomation, spBarOut, minBar),
                PanAutomation = ToCurve(track.PanAutomation, spBarOut, minBar),
                Params = BuildParamLanes(track, bound, spBarOut, sampleRate, minBar),
                Processors = bound.Select(b => b.Proc).ToArray(),
                Audio = audio.ToArray(),
                Midi = midi.ToArray(),
                Gain = offline ? new SmoothGain() : GainFor(track.Id)
            });
        }

        var master = new List<IRealtimeProcessor>();
        if (project.MasterPlugins != null)
        {
            foreach (var p in project.MasterPlugins)
            {
                var proc = bind(p, offline);
                if (proc != null) master.Add(proc);
            }
        }

        // The generation increments only here, so snapshots are numbered in build order.
        return new RenderSnapshot
        {
            SampleRate = sampleRate,
            TempoBpm = tempo,
            MasterVolume = project.MasterVolume,
            Metronome = metronome, Limiter = limiter,
            Tracks = tracks.ToArray(),
            MasterProcessors = master.ToArray(),
            Generation = ++_generation
        };
    }

    /// <summary>
    /// Get-or-create per track id, so a live track keeps its gain smoother across rebuilds.
    /// </summary>
    private SmoothGain GainFor(string id)
    {
        if (!_gains.TryGetValue(id, out var g)) _gains[id] = g = new SmoothGain();
        return g;
    }
    private MidiRuntime RuntimeFor(string key)
    {
        if (!_midi.TryGetValue(key, out var r)) _midi[key] = r = new MidiRuntime();
        return r;
    }
    /// <summary>
    /// Without a usable sampler file, the clip's rate falls back to the output rate. Drum entries
    /// whose file is missing are skipped, so the drum array can be empty.
    /// </summary>
    private void AttachSamples(MidiClipRender clip, PlaylistTrack track, int outputRate)
    {
        string samplerPath = track.SamplerPath;
        if (!string.IsNullOrEmpty(samplerPath) && System.IO.File.Exists(samplerPath))
        {
            var (pcm, chs, sr) = CachedSample(samplerPath);
            clip.SamplePcm = pcm; clip.SampleChannels = chs; clip.SampleRate = sr;
        }
        else clip.SampleRate = outputRate;
        if (track.DrumKit.Count == 0) return;
        var drums = new List<DrumSample>();
        foreach (var d in track.DrumKit)
        {
            if (string.IsNullOrEmpty(d.SamplePath) || !System.IO.File.Exists(d.SamplePath)) continue;
            var (pcm, chs, sr) = CachedSample(d.SamplePath);
            drums.Add(new DrumSample { Pitch = d.Pitch, Pcm = pcm, Channels = chs, SampleRate = sr });
        }
        clip.Drums = drums.ToArray();
    }

    /// <summary>
    /// The last-write time is part of the key, so an edited file is decoded again. If the time
    /// cannot be read, 0 is used. Numbers are formatted to four decimals, so tiny differences share
    /// an entry.
    /// </summary>
    private float[] CachedClip(string path, double offset, double duration,
                               double speed, bool reverse, int outRate)
    {
        long mtime = 0;
        try { mtime = File.GetLastWriteTimeUtc(path).Ticks; } catch { }
        string key = path + "|" + mtime + "|" + offset.ToString("F4") + "|"
                   + duration.ToString("F4") + "|" + speed.ToString("F4") + "|"
                   + reverse + "|" + outRate;
        if (_clipCache.TryGetValue(key, out var v)) return v;
        var pcm = DecodeClip(path, offset, duration, speed, reverse, outRate);
        // Once more than 48 entries exist, the whole cache is emptied before the new entry is
        // added.
        if (_clipCache.Count > 48) _clipCache.Clear();
        _clipCache[key] = pcm;
        return pcm;
    }

    private (float[] Pcm, int Channels, int SampleRate) CachedSample(string path)
    {
        long mtime = 0;
        try { mtime = File.GetLastWriteTimeUtc(path).Ticks; } catch { }
        string key = path + "|" + mtime;
        if (_sampleCache.TryGetValue(key, out var v)) return v;
        var s = LoadWhole(path);
        // Same cache rule as the clip cache, with a limit of 64 entries.
        if (_sampleCache.Count > 64) _sampleCache.Clear();
        _sampleCache[key] = s;
        return s;
    }

    /// <summary>
    /// Reads duration × speed seconds of source from the offset, plus 8 spare frames, then
    /// resamples to stereo at outRate with linear interpolation. Mono is duplicated to both sides,
    /// and channels past the second are ignored. Any failure returns an empty array.
    /// </summary>
    private static float[] DecodeClip(string path, double offset, double duration,
                                      double speed, bool reverse, int outRate)
    {
        try
        {
            using var reader = new AudioFileReader(path);
            int ch = Math.Max(1, reader.WaveFormat.Channels);
            int srcRate = Math.Max(1, reader.WaveFormat.SampleRate);
            speed = Math.Clamp(speed, 0.05, 16.0);
            double needSrc = Math.Max(0.01, duration * speed);
            if (offset > 0)
                reader.CurrentTime = TimeSpan.FromSeconds(
                    Math.Min(offset, Math.Max(0, reader.TotalTime.TotalSeconds - 0.001)));
            int needFrames = (int)Math.Ceiling(needSrc * srcRate) + 8;
            // The initial capacity is capped at 8 million samples, and the list grows past that if
            // needed.
            var raw = new List<float>(Math.Min(needFrames * ch, 8_000_000));
            var buf = new float[4096];
            int target = needFrames * ch;
            while (raw.Count < target)
            {
                int n = reader.Read(buf);
                if (n <= 0) break;
                for (int i = 0; i < n && raw.Count < target; i++) raw.Add(buf[i]);
            }
            int srcFrames = raw.Count / ch;
            int outFrames = Math.Max(1, (int)Math.Round(duration * outRate));
            var dst = new float[outFrames * 2];
            // If no source was read, the result is silence of the requested length.
            if (srcFrames <= 0) return dst;
            double pos = 0;
            // Source frames advanced per output frame: 44100 Hz to 48000 Hz at speed 1 gives
            // 0.91875.
            double srcStep = (double)srcRate / outRate * speed;
            for (int i = 0; i < outFrames; i++)
            {
                int i0 = (int)pos;
                // Output past the end of the source stays zero.
                if (i0 >= srcFrames) break;
                int i1 = Math.Min(srcFrames - 1, i0 + 1);
                float f = (float)(pos - i0);
                int b0 = i0 * ch, b1 = i1 * ch;
                float l0 = raw[b0], r0 = ch > 1 ? raw[b0 + 1] : l0;
                float l1 = raw[b1], r1 = ch > 1 ? raw[b1 + 1] : l1;
                // A reversed clip is written from the last output frame backwards.
                int o = reverse ? (outFrames - 1 - i) * 2 : i * 2;
                dst[o] = l0 + (l1 - l0) * f;
                dst[o + 1] = r0 + (r1 - r0) * f;
                pos += srcStep;
            }
            return dst;
        }
        catch { return Array.Empty<float>(); }
    }

    /// <summary>
    /// Loads the whole file as interleaved samples. The size check runs after each block, so the
    /// result can exceed 20 million samples by up to one block. On failure it returns an empty
    /// array with 1 channel at 44100 Hz.
    /// </summary>
    private static (float[] Pcm, int Channels, int SampleRate) LoadWhole(string path)
    {
        try
        {
            using var reader = new AudioFileReader(path);
            int ch = Math.Max(1, reader.WaveFormat.Channels);
            int sr = Math.Max(1, reader.WaveFormat.SampleRate);
            var list = new List<float>();
            var buf = new float[4096];
            int n;
            while ((n = reader.Read(buf)) > 0)
            {
                for (int i = 0; i < n; i++) list.Add(buf[i]);
                if (list.Count > 20_000_000) break; // bellek koruması
            }
            return (list.ToArray(), ch, sr);
        }
        catch { return (Array.Empty<float>(), 1, 44_100); }
    }

    /// <summary>
    /// A null patch uses default SynthPatch values. Level-type values are clamped to 0..1, attack
    /// to zero or more, and decay and release to at least 1 ms.
    /// </summary>
    private static SynthProgram ProgramFrom(SynthPatch p)
    {
        p ??= new SynthPatch();
        return new SynthProgram
        {
            Active = true, Wave = p.Wave,
            Cutoff = Clamp01(p.Cutoff), Resonance = Clamp01(p.Resonance),
            Attack = p.Attack < 0 ? 0 : p.Attack,
            Decay = p.Decay < 0.001f ? 0.001f : p.Decay,
            Sustain = Clamp01(p.Sustain),
            Release = p.Release < 0.001f ? 0.001f : p.Release
        };
    }
    private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

    /// <summary>
    /// Each lane binds to the first bound plug-in with the same type name. VST3 plug-ins take the
    /// stored parameter id. Other plug-ins look up the parameter index by name on the loaded
    /// instance. Lanes with no points, no matching plug-in or no parameter index are skipped.
    /// </summary>
    private static ParamLane[] BuildParamLanes(PlaylistTrack track,
        List<(PluginState State, IRealtimeProcessor Proc)> bound, double samplesPerBar, int sampleRate, double firstBar)
    {
        if (track.ParameterLanes == null || track.ParameterLanes.Count == 0 || bound.Count == 0)
            return Array.Empty<ParamLane>();
        var list = new List<ParamLane>();
        foreach (var pl in track.ParameterLanes)
        {
            if (pl.Points == null || pl.Points.Count == 0) continue;
            int processorIndex = -1;
            for (int i = 0; i < bound.Count; i++)
                if (bound[i].State.TypeName == pl.PluginTypeName) { processorIndex = i; break; }
            if (processorIndex < 0) continue;
            // -1 stays as the index unless a parameter name matches for a non-VST3 plug-in.
            int idx = bound[processorIndex].State.IsVst3 ? pl.VstParameterId : -1;
            if (!bound[processorIndex].State.IsVst3)
            {
                var impl = PluginLoader.GetOrCreate(bound[processorIndex].State, sampleRate, 2);
                if (impl != null)
                    for (int i = 0; i < impl.Parameters.Count; i++)
                        if (impl.Parameters[i].Name == pl.ParameterName) { idx = i; break; }
            }
            var curve = ToCurve(pl.Points, samplesPerBar, firstBar);
            if (curve == null || idx < 0) continue;
            list.Add(new ParamLane { Processor = processorIndex, Parameter = idx, Curve = curve });
        }
        return list.ToArray();
    }

    /// <summary>
    /// Returns null for a null or empty list, so a track without automation has no curve. Points
    /// are sorted by bar.
    /// </summary>
    private static AutomationCurve? ToCurve(List<AutomationPoint>? points, double samplesPerBar, double firstBar)
    {
        if (points is not { Count: > 0 }) return null;
        var sorted = points.OrderBy(p => p.Bar).ToArray();
        var c = new AutomationCurve
        {
            Bars = new double[sorted.Length],
            Values = new float[sorted.Length],
            SamplesPerBar = samplesPerBar
        };
        for (int i = 0; i < sorted.Length; i++)
        {
            // Stored bars become 0-based from the first rendered bar (bar 1, or the first selected
            // clip's bar in a consolidate), matching the clip frames.
            c.Bars[i] = sorted[i].Bar - firstBar;
            c.Values[i] = sorted[i].Value;
        }
        return c;
    }

    /// <summary>
    /// Hashes note count, frames, pitch and velocity scaled to thousandths, so any change to the
    /// notes changes the stamp.
    /// </summary>
    private static int Stamp(MidiNoteRender[] notes)
    {
        int h = notes.Length * 17;
        for (int i = 0; i < notes.Length; i++)
        {
            h = h * 31 + (int)notes[i].StartFrame;
            h = h * 31 + (int)notes[i].EndFrame;
            h = h * 31 + notes[i].Pitch;
            h = h * 31 + (int)(notes[i].Velocity * 1000f);
        }
        return h;
    }

    /// <summary>
    /// Walks clips from last to first, so a clip later in the list wins where clips overlap. Each
    /// earlier clip is cut into the pieces not covered by the later ones. For example, with A on
    /// bars 1–5 and a later B on bars 2–3, B stays whole and A becomes 1–2 and 3–5. The result is
    /// in reverse list order.
    /// </summary>
    internal static List<PlaylistClip> GetRenderedClips(List<PlaylistClip> allClips, double tempoBpm)
    {
        var result = new List<PlaylistClip>();
        var occluded = new List<(double Start, double End)>();
        // Seconds per bar: four beats of 60/tempo seconds each.
        double secondsPerBar = 240.0 / tempoBpm;

        foreach (var clip in allClips.AsEnumerable().Reverse())
        {
            double start = clip.StartBar;
            double end = clip.StartBar + clip.LengthBars;
            var segments = new List<(double Start, double End)> { (start, end) };

            foreach (var occ in occluded)
            {
                var nextSegments = new List<(double Start, double End)>();
                foreach (var seg in segments)
                {
                    if (occ.End <= seg.Start || occ.Start >= seg.End)
                    {
                        nextSegments.Add(seg);
                    }
                    else
                    {
                        if (occ.Start > seg.Start) nextSegments.Add((seg.Start, occ.Start));
                        if (occ.End < seg.End) nextSegments.Add((occ.End, seg.End));
                    }
                }
                segments = nextSegments;
            }

            foreach (var seg in segments)
            {
                // Pieces shorter than a thousandth of a bar are dropped.
                if (seg.End - seg.Start < 0.001) continue;
                // barOffset is how far this piece starts into the original clip; note times shift
                // by it, and the source offset by the source time it covers at the clip's warp
                // speed, e.g. a piece starting 0.5 bar in at 120 BPM unwarped reads the source 1 s
                // later. A reversed clip plays its source span backwards, so a reversed piece's
                // source starts as far into the span as the piece ends before the clip's end.
                double barOffset = seg.Start - start;
                double sourceBars = clip.IsReversed ? end - seg.End : barOffset;
                double speed = WarpMath.PlaybackSpeed(clip.Warp, clip.OriginalBpm, tempoBpm);
                // A fade-in survives only on the piece that starts at the clip's start, and a
                // fade-out only on the piece that ends at the clip's end.
                var newClip = new PlaylistClip
                {
                    Id = clip.Id, TrackId = clip.TrackId, Name = clip.Name,
                    StartBar = seg.Start, LengthBars = seg.End - seg.Start,
                    SourcePath = clip.SourcePath,
                    SourceOffsetSeconds = clip.SourceOffsetSeconds + sourceBars * secondsPerBar * speed,
                    FadeInSeconds = Math.Abs(barOffset) < 0.001 ? clip.FadeInSeconds : 0,
                    FadeOutSeconds = Math.Abs(seg.End - end) < 0.001 ? clip.FadeOutSeconds : 0,
                    IsMidi = clip.IsMidi,
                    OriginalBpm = clip.OriginalBpm,
                    Warp = clip.Warp,
                    IsReversed = clip.IsReversed
                };
                if (newClip.IsMidi)
                {
                    newClip.MidiNotes = new List<MidiNote>();
                    foreach (var n in clip.MidiNotes)
                    {
                        // Notes are shifted into the piece and trimmed to its span. A note
                        // crossing the piece's edge is shortened, and notes wholly outside it are
                        // dropped.
                        double nStart = n.StartBar - barOffset;
                        double nEnd = nStart + n.LengthBars;
                        if (nEnd > 0 && nStart < newClip.LengthBars)
                        {
                            newClip.MidiNotes.Add(new MidiNote
                            {
                                Pitch = n.Pitch, StartBar = Math.Max(0, nStart),
                                LengthBars = Math.Min(newClip.LengthBars, nEnd) - Math.Max(0, nStart),
                                Velocity = n.Velocity
                            });
                        }
                    }
                }
                result.Add(newClip);
            }
            // The clip's full span is added, not just its visible pieces, so it hides that span
            // from every earlier clip.
            occluded.Add((start, end));
        }
        return result;
    }
}

/// <summary>
/// Result of a recording: whether it succeeded or was cancelled, an error message, the output path,
/// and its start, duration and latency in seconds.
/// </summary>
public sealed class RecordResult
{
    public bool Success { get; init; }
    public bool Cancelled { get; init; }
    public string? Error { get; init; }
    public string Path { get; init; } = "";
    public double StartSeconds { get; init; }
    public double DurationSeconds { get; init; }
    public double LatencySeconds { get; init; }
}
