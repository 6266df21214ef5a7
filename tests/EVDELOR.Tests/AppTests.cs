/*
 * Checks the engine and its helpers end to end by building projects in code, exporting them to WAV
 * and reading the samples back at times worked out from the tempo. Media writes IEEE-float source
 * files and effect states into unique folders under the test HOME, and Take turns an interleaved
 * stereo export into lookups by seconds. Every expected level comes from simple inputs such as DC,
 * ramps, impulses and sines, so a single sample shows gain, position or timing. Tests in the "App"
 * collection share the settings file and static plug-in lists. Private callbacks are reached by
 * reflection, so no sound or MIDI device is needed.
 */
using System.Reflection;
using System.Text.Json;
using EVDELOR.Engine;
using NAudio.Midi;
using NAudio.Wave;
using Xunit;

namespace EVDELOR.Tests;

/// <summary>Writes WAVs of IEEE floats and reads exports back, all under the test HOME.</summary>
internal static class Media
{
    public static string Dir(string name)
    {
        // An eight-character Guid suffix gives every call its own folder, so tests that ask for
        // the same name never share or overwrite files.
        string dir = Path.Combine(TestHome.Folder, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Write(string path, int frames, Func<int, int, float> sample, int channels = 1, int rate = 44100)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Samples are interleaved: frame i, channel c lands at i * channels + c, which is the
        // layout WaveFileWriter expects.
        var data = new float[frames * channels];
        for (int i = 0; i < frames; i++)
            for (int c = 0; c < channels; c++) data[i * channels + c] = sample(i, c);
        // The format is IEEE float at the given rate and channel count, so values such as 0.5
        // reach the engine without integer quantising.
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels));
        writer.WriteSamples(data, 0, data.Length);
        return path;
    }

    /// <summary>
    /// Writes a mono file holding one constant value, so any output level is that value times the
    /// gains being tested. Example: 0.2 for 2 s at 44100 Hz is 88200 frames.
    /// </summary>
    public static string Dc(string path, float value, double seconds, int rate = 44100)
        => Write(path, (int)(seconds * rate), (_, _) => value, rate: rate);

    public static Take Read(string path)
    {
        using var reader = new AudioFileReader(path);
        var list = new List<float>();
        var buf = new float[8192];
        int n;
        while ((n = reader.Read(buf.AsSpan())) > 0) list.AddRange(buf.AsSpan(0, n).ToArray());
        return new Take(list.ToArray(), reader.WaveFormat.SampleRate);
    }

    public static Take Export(AudioEngine engine, PlaylistProject project)
    {
        // Each export goes to a fresh folder, so repeated exports from one test never read back an
        // earlier file.
        string path = Path.Combine(Dir("export"), "song.wav");
        engine.ExportToWav(project, path);
        return Read(path);
    }

    /// <summary>Adds a track holding the given clips.</summary>
    public static PlaylistTrack AddTrack(PlaylistProject project, params PlaylistClip[] clips)
    {
        // The first clip decides whether the track is MIDI; called with no clips, it makes an
        // audio track.
        var track = new PlaylistTrack { IsMidi = clips.Length > 0 && clips[0].IsMidi };
        project.Tracks.Add(track);
        foreach (var c in clips) { c.TrackId = track.Id; project.Clips.Add(c); }
        return track;
    }

    /// <summary>A built-in effect's state with saved parameter values, as the effects panel adds it.</summary>
    public static PluginState Builtin<T>(params (string Name, float Value)[] saved)
    {
        // The literal "Built-in" as AssemblyPath is how built-in effects are marked;
        // DiscoveredPlugins is filtered the same way further down.
        var state = new PluginState { TypeName = typeof(T).FullName!, AssemblyPath = "Built-in" };
        foreach (var (name, value) in saved) state.ParameterValues[name] = value;
        return state;
    }
}

/// <summary>Interleaved stereo read back from a WAV.</summary>
internal sealed record Take(float[] S, int Rate)
{
    /// <summary>
    /// S is taken as stereo, so frames are half the sample count.
    /// </summary>
    public int Frames => S.Length / 2;
    /// <summary>
    /// Seconds become a frame index by truncation, then double for the interleaved left sample.
    /// Example: 1.5 s at 44100 Hz is frame 66150, index 132300.
    /// </summary>
    public float L(double seconds) => S[(int)(seconds * Rate) * 2];
    public float R(double seconds) => S[(int)(seconds * Rate) * 2 + 1];
    public float Peak(double from, double to)
    {
        float p = 0;
        // The end is clamped to the buffer, so a range past the export's end only scans what
        // exists; an empty range gives 0.
        for (int i = (int)(from * Rate) * 2; i < Math.Min(S.Length, (int)(to * Rate) * 2); i++) p = Math.Max(p, Math.Abs(S[i]));
        return p;
    }
}

// One collection: these tests share HOME's settings file and the static plug-in lists, so they
// run one at a time.
[Collection("App")]
public class ExportTests
{
    // 120 BPM: 2 s a bar.
    private static PlaylistProject Song() => new() { TempoBpm = 120 };

    [Fact]
    public void AudioClip_PlaysItsSourceWithFades_AndTheExportEndsAtItsLastBar()
    {
        // At 120 BPM a bar is 2 s, so StartBar 1 is time 0 and 8 bars are 16 s.
        string dir = Media.Dir("clip");
        // 18 s of a 440 Hz sine; the 8-bar clip at 120 BPM plays only its first 16 s.
        string src = Media.Write(Path.Combine(dir, "sine.wav"), 18 * 44100, (i, _) => 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 44100));
        var project = Song();
        Media.AddTrack(project, new PlaylistClip { SourcePath = src, StartBar = 1, LengthBars = 8, FadeInSeconds = 1, FadeOutSeconds = 2 });
        using var engine = new AudioEngine();

        var o = Media.Export(engine, project);

        // 16 s at 44100 Hz is 705600 frames; the tail adds 22050 frames (0.5 s), and up to one
        // extra 2048-frame block is allowed because rendering rounds up to whole blocks.
        const int musical = 16 * 44100;
        // Exactly the 16 s of music, then only the quiet tail: half a second, counted in 2048-frame blocks.
        Assert.InRange(o.Frames, musical + 22050, musical + 22050 + 2048);
        for (int i = 0; i < musical; i += 97)
        {
            // Linear fades: fade-in over the first 44100 frames (1 s), fade-out over the last
            // 88200 (2 s). Example: at i = 22050 the envelope is 0.5, and 44100 frames before the
            // end it is again 0.5.
            float env = Math.Min(1f, i / 44100f) * Math.Min(1f, (musical - i) / 88200f);
            float expected = 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 44100) * env;
            Assert.Equal(expected, o.S[i * 2], 1e-4f);
            Assert.Equal(expected, o.S[i * 2 + 1], 1e-4f);
        }
        // Nothing after the clip's last bar may sound; the 2 s of source beyond 16 s must never be
        // read.
        Assert.Equal(0f, o.Peak(16, o.Frames / 44100.0));
    }

    [Fact]
    public void SplitPieceOfAReversedOrWarpedClip_SoundsLikeThatPartOfTheWholeClip()
    {
        // A source rising linearly from 0 to 0.25 over 8 s, so each level tells where it was read.
        string ramp = Media.Write(Path.Combine(Media.Dir("ramp"), "ramp.wav"), 8 * 44100, (i, _) => 0.25f * i / (8 * 44100));
        // One engine serves both cases, so its caches must not let the reversed run affect the
        // warped one.
        using var engine = new AudioEngine();
        foreach (var (reversed, warp) in new[] { (true, false), (false, true) })
        {
            // Reads the level 3 s into the export, either from the whole clip or from the piece
            // left after the cut.
            float At3s(bool cut)
            {
                var project = Song();
                // Two bars (4 s); warped from 60 to 120 BPM it reads its source twice as fast.
                var track = Media.AddTrack(project, new PlaylistClip
                { SourcePath = ramp, StartBar = 1, LengthBars = 2, IsReversed = reversed, Warp = warp, OriginalBpm = 60 });
                // A later, empty MIDI clip over the first bar leaves the piece from bar 2 to bar 3.
                if (cut) project.Clips.Add(new PlaylistClip { TrackId = track.Id, IsMidi = true, StartBar = 1, LengthBars = 1 });
                // The MIDI clip is added after the audio clip and covers bar 1, so it takes over
                // that stretch, and having no notes it is silent.
                var o = Media.Export(engine, project);
                if (cut) Assert.Equal(0f, o.L(1.0));
                return o.L(3.0);
            }
            float whole = At3s(cut: false);
            // Warped at twice the speed, 3 s into the clip reads the source at 6 s: 0.25 * 6 / 8 =
            // 0.1875. Reversed without warp, the 4 s clip reads backward, so 3 s in reads source
            // time 1 s: 0.25 * 1 / 8 = 0.03125.
            Assert.Equal(reversed ? 0.03125f : 0.1875f, whole, 1e-4f);
            // The remaining piece must keep its offset into the source, so the level at 3 s
            // matches the uncut clip.
            Assert.Equal(whole, At3s(cut: true), 1e-4f);
        }
    }

    [Fact]
    public void MidiClip_IsVoicedByTheSynthAndByTheSampler()
    {
        string sample = Media.Dc(Path.Combine(Media.Dir("sampler"), "one.wav"), 0.5f, 1.0);
        var project = Song();
        // Synth: one sine A4 held for a bar (0..2 s) at full sustain.
        var synth = Media.AddTrack(project, new PlaylistClip
        { IsMidi = true, StartBar = 1, LengthBars = 2, MidiNotes = { new MidiNote { Pitch = 69, StartBar = 0, LengthBars = 1, Velocity = 127 } } });
        // Setting Instrument to "synth" with a patch makes the MIDI clip sound through the synth
        // rather than a sampler.
        synth.Instrument = "synth";
        synth.Patch = new SynthPatch { Wave = 2, Cutoff = 1, Attack = 0.01f, Sustain = 1 };
        // Sampler: an octave above middle C plays the 1 s sample at double speed, from 4 s to 4.5 s.
        var sampler = Media.AddTrack(project, new PlaylistClip
        { IsMidi = true, StartBar = 3, LengthBars = 1, MidiNotes = { new MidiNote { Pitch = 72, StartBar = 0, LengthBars = 1, Velocity = 127 } } });
        // A SamplerPath on the track makes its MIDI clip trigger that file.
        sampler.SamplerPath = sample;
        using var engine = new AudioEngine();

        var o = Media.Export(engine, project);

        int crossings = 0;
        // Sign changes are counted over one second (0.5 s to 1.5 s). A 440 Hz sine crosses zero
        // twice a cycle, so about 880 are expected; the range allows a few either way.
        for (int i = (int)(0.5 * o.Rate); i < (int)(1.5 * o.Rate); i++)
            if (Math.Sign(o.S[i * 2]) != Math.Sign(o.S[i * 2 + 2])) crossings++;
        Assert.InRange(crossings, 876, 884);  // 440 Hz
        // Peak at 1.6 to 1.8 s against 0.2 to 0.4 s stays within 10 %, so with Sustain 1 the note
        // holds at level until its bar ends.
        Assert.InRange(o.Peak(1.6, 1.8) / o.Peak(0.2, 0.4), 0.9f, 1.1f);  // held, not decaying
        Assert.Equal(0f, o.Peak(2.05, 3.95));
        // The sampler clip starts at bar 3, i.e. 4 s. Pitch 72 is 12 semitones over 60, so the 1 s
        // file plays at double speed and ends at 4.5 s. Level: 0.5 * 127/127 * 0.5 = 0.25.
        Assert.Equal(0.25f, o.L(4.25), 1e-4f);  // sample * velocity * 0.5
        Assert.Equal(0.25f, o.R(4.45), 1e-4f);
        Assert.Equal(0f, o.Peak(4.55, 6.5));
    }

    [Fact]
    public void DrumKitTrack_PlaysEachPadOnItsPitch()
    {
        // A 0.1 s kick at 22050 Hz, on the step sequencer's first two steps.
        string kick = Media.Dc(Path.Combine(Media.Dir("drums"), "kick.wav"), 0.4f, 0.1, rate: 22050);
        var project = Song();
        var track = Media.AddTrack(project, new PlaylistClip
        {
            IsMidi = true, StartBar = 1, LengthBars = 1,
            MidiNotes = { new MidiNote { Pitch = 36, StartBar = 0, LengthBars = 0.25 }, new MidiNote { Pitch = 36, StartBar = 0.25, LengthBars = 0.25 } }
        });
        // The drum kit maps pitch 36 to the kick file, so both notes at that pitch trigger it.
        track.DrumKit = new List<TrackDrum> { new() { Pitch = 36, SamplePath = kick } };
        using var engine = new AudioEngine();

        var o = Media.Export(engine, project);

        // These notes set no velocity, and the expected level takes 100/127 as their velocity: 0.4
        // * 0.787 * 0.5 ≈ 0.1575. Each step of 0.25 bar is 0.5 s, so hits fall at 0 s and 0.5 s.
        float hit = 0.4f * (100 / 127f) * 0.5f;
        Assert.Equal(hit, o.L(0.05), 1e-4f);
        // The 0.1 s kick, written at 22050 Hz, must still last 0.1 s at the 44100 Hz output, so it
        // is silent by 0.11 s.
        Assert.Equal(0f, o.Peak(0.11, 0.49));
        Assert.Equal(hit, o.R(0.55), 1e-4f);
        Assert.Equal(0f, o.Peak(0.61, 3));
    }

    [Fact]
    public void BuiltinDelay_EchoesAtItsTime_AlsoAfterTheSampleRateChanges()
    {
        // Rescan fills PluginLoader's static lists, so the built-in delay can be found by its type
        // name.
        PluginLoader.Rescan();
        string impulse = Media.Write(Path.Combine(Media.Dir("impulse"), "click.wav"), 44100, (i, _) => i == 0 ? 0.5f : 0f);
        var project = Song();
        var track = Media.AddTrack(project, new PlaylistClip { SourcePath = impulse, StartBar = 1, LengthBars = 1 });
        track.Plugins.Add(Media.Builtin<EvdelorDelay>(("Time", 0.3f), ("Feedback", 0f), ("Mix", 1f)));
        using var engine = new AudioEngine();
        // The project goes to the engine before the rate changes, so the delay already made at
        // 44100 Hz has to follow the new rate.
        engine.UpdateProject(project);

        foreach (int rate in new[] { 44100, 48000 })
        {
            // ApplySettings only runs when the rate differs, so the first pass exports at the
            // engine's current rate.
            if (rate != engine.SampleRate) engine.ApplySettings(new AudioSettings { SampleRate = rate });
            var o = Media.Export(engine, project);
            Assert.Equal(rate, o.Rate);
            int loudest = Enumerable.Range(0, o.Frames).MaxBy(i => Math.Abs(o.S[i * 2]));
            // With Mix 1 and no feedback, the loudest frame is the echo at 0.3 s: frame 13230 at
            // 44100 Hz and 14400 at 48000 Hz.
            Assert.Equal((int)(0.3f * rate), loudest);
            Assert.Equal(0.5f, o.S[loudest * 2], 1e-2f);
            Assert.Equal(0f, o.S[0]);  // Mix 1: no dry click
        }
    }

    [Fact]
    public void MuteAndSolo_DecideWhichTracksAreHeard()
    {
        string dir = Media.Dir("mute");
        var project = Song();
        var tracks = new[] { 0.05f, 0.1f, 0.2f }.Select((v, i) => Media.AddTrack(project, new PlaylistClip
        { SourcePath = Media.Dc(Path.Combine(dir, i + ".wav"), v, 2), StartBar = 1, LengthBars = 1 })).ToArray();
        using var engine = new AudioEngine();

        tracks[1].IsMuted = true;
        // With the middle track muted, the 0.05 and 0.2 tracks sum to 0.25.
        Assert.Equal(0.25f, Media.Export(engine, project).L(1), 1e-4f);

        tracks[1].IsMuted = false;
        tracks[1].IsSolo = true;
        tracks[2].IsSolo = true;
        tracks[2].IsMuted = true;  // mute wins over solo
        // Tracks 1 and 2 are soloed, but track 2 is also muted, so only track 1's 0.1 is heard and
        // the unsoloed track 0 is silent.
        Assert.Equal(0.1f, Media.Export(engine, project).L(1), 1e-4f);
    }

    [Fact]
    public void VolumePanAndMasterVolume_ScaleEachSide()
    {
        var project = Song();
        project.MasterVolume = 0.8f;
        var track = Media.AddTrack(project, new PlaylistClip
        { SourcePath = Media.Dc(Path.Combine(Media.Dir("mix"), "dc.wav"), 0.2f, 2), StartBar = 1, LengthBars = 1 });
        track.Volume = 0.5f;
        track.Pan = -1;
        using var engine = new AudioEngine();

        // A constant source removes timing from the check, so only the gains show in each channel.
        var o = Media.Export(engine, project);

        // Hard left: the equal-power law gives sqrt(2) on the left and nothing on the right.
        Assert.Equal(0.2f * 0.5f * MathF.Sqrt(2) * 0.8f, o.L(1), 1e-4f);
        // At pan -1 the right side gets none of the signal. The left level is 0.2 * 0.5 * 1.4142 *
        // 0.8 ≈ 0.1131.
        Assert.Equal(0f, o.R(1), 1e-4f);
    }

    [Fact]
    public void Automation_OfVolumePanAndAPluginParameter_ShapesTheExport()
    {
        PluginLoader.Rescan();
        var project = Song();
        var track = Media.AddTrack(project, new PlaylistClip
        { SourcePath = Media.Dc(Path.Combine(Media.Dir("auto"), "dc.wav"), 0.02f, 8), StartBar = 1, LengthBars = 4 });
        var eq = Media.Builtin<EvdelorEQ>();
        track.Plugins.Add(eq);
        // Volume goes linearly from 0 at bar 1 to 1 at bar 3 and holds the last point after that.
        // A single pan point holds hard left for the whole clip.
        track.VolumeAutomation = new() { new() { Bar = 1, Value = 0 }, new() { Bar = 3, Value = 1 } };
        track.PanAutomation = new() { new() { Bar = 1, Value = -1 } };
        // Low Gain at the top of its lane is +15 dB, which a low shelf applies in full to DC.
        track.ParameterLanes.Add(new ParameterLane
        {
            Key = "param:" + eq.TypeName + "|Low Gain", PluginTypeName = eq.TypeName, ParameterName = "Low Gain",
            Points = { new AutomationPoint { Bar = 1, Value = 1 } }
        });
        using var engine = new AudioEngine();

        var o = Media.Export(engine, project);

        // +15 dB is 10^(15/20) ≈ 5.623, so full = 0.02 * 5.623 * 1.4142 ≈ 0.159. At 2 s (bar 2)
        // the volume ramp is half way, giving ≈ 0.0795.
        float full = 0.02f * MathF.Pow(10, 15 / 20f) * MathF.Sqrt(2);
        Assert.Equal(full * 0.5f, o.L(2), 1e-3f);  // bar 2: halfway up the volume ramp
        Assert.Equal(full, o.L(5), 1e-3f);  // bar 3.5
        Assert.Equal(0f, o.R(5), 1e-4f);
    }

    [Fact]
    public void Consolidate_RendersTheSelectedClipsFromTheirFirstBar_WithTheTracksAutomation()
    {
        string dir = Media.Dir("consolidate");
        var project = Song();
        var selected = new PlaylistClip { SourcePath = Media.Dc(Path.Combine(dir, "a.wav"), 0.2f, 2), StartBar = 3, LengthBars = 1 };
        var track = Media.AddTrack(project, selected);
        track.IsMuted = true;  // a consolidate ignores mute
        // Volume jumps from 0 just before bar 3 to 1 at bar 3, so the selected clip must be
        // rendered with the track's automation at its own bars rather than from time 0.
        track.VolumeAutomation = new() { new() { Bar = 2.99, Value = 0 }, new() { Bar = 3, Value = 1 } };
        Media.AddTrack(project, new PlaylistClip { SourcePath = Media.Dc(Path.Combine(dir, "b.wav"), 0.3f, 2), StartBar = 3, LengthBars = 1 });
        using var engine = new AudioEngine();
        string path = Path.Combine(dir, "Consolidated.wav");

        // Only the selected clip is rendered. The second track's 0.3 clip plays at the same bars
        // and must not be heard in the result.
        engine.ExportConsolidatedAudio(project, new List<PlaylistClip> { selected }, path);

        var o = Media.Read(path);
        // Output starts at the clip's bar 3, so its 1 bar is 2 s (88200 frames), plus at most the
        // tail and one block.
        Assert.InRange(o.Frames, 2 * 44100, 2 * 44100 + 22050 + 2048);
        Assert.Equal(0.2f, o.L(0.5), 1e-4f);
        Assert.Equal(0.2f, o.R(1.5), 1e-4f);
    }

    [Fact]
    public async Task Vst3Effect_ThroughTheStandIn_KeepsBothChannelsAndItsSavedState()
    {
        string dir = Media.Dir("vst");
        var vst = new PluginState
        {
            TypeName = "Fake", AssemblyPath = Directory.CreateDirectory(Path.Combine(dir, "Fake.vst3")).FullName,
            IsVst3 = true, StateData = new byte[] { 1, 2, 3 }
        };
        string stereo = Media.Write(Path.Combine(dir, "lr.wav"), 2 * 44100, (_, c) => c == 0 ? 0.1f : -0.3f, channels: 2);
        var project = Song();
        Media.AddTrack(project, new PlaylistClip { SourcePath = stereo, StartBar = 1, LengthBars = 1 }).Plugins.Add(vst);
        using var engine = new AudioEngine();

        // The plug-in is loaded and awaited before the export, so the render uses the loaded
        // instance and the saved StateData it was given.
        var wrapper = await engine.GetOrLoadVstAsync(vst);
        var o = Media.Export(engine, project);

        Assert.NotNull(wrapper);
        // Reading the state back must give the same bytes that were saved.
        Assert.Equal(vst.StateData, AudioEngine.TryGetState(wrapper!));
        // Left and right keep their own levels (0.1 and -0.3), so the effect path neither mixes
        // the channels nor drops one.
        Assert.Equal(0.1f, o.L(1), 1e-4f);
        Assert.Equal(-0.3f, o.R(1), 1e-4f);
    }

    [Fact]
    public async Task MissingMediaAndPlugins_PassThrough_AndLengthsHold()
    {
        PluginLoader.Rescan();
        string dir = Media.Dir("missing");
        using var engine = new AudioEngine();

        // An empty project still exports 4 bars, then the quiet tail.
        var empty = Media.Export(engine, Song());
        // With no clips the length is 4 bars, 8 s or 352800 frames, plus the 22050-frame tail and
        // at most one block.
        Assert.InRange(empty.Frames, 8 * 44100 + 22050, 8 * 44100 + 22050 + 2048);
        Assert.Equal(0f, empty.Peak(0, 9));

        // A clip whose file is gone stays silent but still sets the length; effects that can't be
        // found leave the other track's audio as it is.
        string gonePath = Path.Combine(dir, "Samples", "gone.wav");
        var project = Song();
        Media.AddTrack(project, new PlaylistClip { SourcePath = gonePath, StartBar = 1, LengthBars = 6 });
        var track = Media.AddTrack(project, new PlaylistClip { SourcePath = Media.Dc(Path.Combine(dir, "dc.wav"), 0.1f, 2), StartBar = 1, LengthBars = 1 });
        var goneVst = new PluginState { TypeName = "Gone", AssemblyPath = Path.Combine(dir, "Gone.vst3"), IsVst3 = true };
        track.Plugins.Add(new PluginState { TypeName = "No.Such.Effect", AssemblyPath = "Built-in" });
        track.Plugins.Add(goneVst);

        // GetOrCreate gives null for a built-in type name that does not exist, and the missing
        // VST3 path also loads as null; the export after that must still pass the dry signal.
        Assert.Null(PluginLoader.GetOrCreate(track.Plugins[0], 44100, 2));
        Assert.Null(await engine.GetOrLoadVstAsync(goneVst));
        var o = Media.Export(engine, project);
        // The missing file's 6-bar clip still sets the length: 12 s, 529200 frames, plus the tail.
        Assert.InRange(o.Frames, 12 * 44100 + 22050, 12 * 44100 + 22050 + 2048);
        Assert.Equal(0.1f, o.L(1), 1e-4f);

        // Opening the project elsewhere points the missing file at where it would be.
        var opened = JsonSerializer.Deserialize<PlaylistProject>(ProjectStore.SerializeForDisk(project, dir))!;
        ProjectStore.ResolveMedia(opened, dir);
        Assert.Equal(gonePath, opened.Clips[0].SourcePath);
    }

    [Fact]
    public void Renderer_ClicksTheMetronomeOnBeats_AndAgainWhereTheLoopWraps()
    {
        var clock = new TransportClock();
        // 33075 frames at 44100 Hz are 0.75 s; at 120 BPM a beat is 0.5 s, so the loop wraps half
        // way through beat 2.
        clock.SetLoop(0, 33075);  // a beat and a half at 120 BPM
        clock.Play();
        var snap = new RenderSnapshot { SampleRate = 44100, TempoBpm = 120 };
        var renderer = new ProjectRenderer();
        // SnapToTargets comes before Render so the renderer starts from the snapshot's values, not
        // from defaults it would glide away from.
        renderer.SnapToTargets(snap);
        var buf = new float[44100 * 2];
        renderer.Render(snap, clock, buf, metronome: true);
        var o = new Take(buf, 44100);

        // Each click is over by 0.031 s, so the gaps between clicks must be silent.
        Assert.True(o.Peak(0, 0.01) > 0.05f);
        Assert.Equal(0f, o.Peak(0.031, 0.49));
        Assert.True(o.Peak(0.5, 0.51) > 0.05f);  // beat 2
        Assert.Equal(0f, o.Peak(0.531, 0.749));
        // The click at 0.751 s is where playback wraps back to frame 0, which is a new beat start
        // rather than beat 3.
        Assert.True(o.Peak(0.751, 0.76) > 0.05f);  // back at the loop start
    }
}

[Collection("App")]
public class ProjectFileTests
{
    [Fact]
    public void SaveAndOpen_StoresMediaRelative_AndFindsItAgainInAMovedFolder()
    {
        string dir = Media.Dir("project");
        string loop = Media.Dc(Path.Combine(dir, "Samples", "loop.wav"), 0.1f, 0.1);
        string piano = Media.Dc(Path.Combine(dir, "Samples", "piano.wav"), 0.1f, 0.1);
        string kick = Media.Dc(Path.Combine(dir, "Drums", "kick.wav"), 0.1f, 0.1);
        var project = new PlaylistProject { LibraryFolders = { new LibraryFolder { Path = dir } }, Favorites = { loop } };
        var track = Media.AddTrack(project, new PlaylistClip { SourcePath = loop });
        track.SamplerPath = piano;
        track.DrumKit.Add(new TrackDrum { Pitch = 36, SamplePath = kick });
        track.Plugins.Add(new PluginState { TypeName = "Fake", AssemblyPath = "C:/x.vst3", IsVst3 = true, StateData = new byte[] { 7, 8 } });

        // SerializeForDisk writes a copy; the line after it checks the live project keeps its full
        // paths.
        string json = ProjectStore.SerializeForDisk(project, dir);

        Assert.Equal(loop, project.Clips[0].SourcePath);  // the live project keeps its paths
        var saved = JsonSerializer.Deserialize<PlaylistProject>(json)!;
        // Media under the project folder is stored relative to it with forward slashes.
        Assert.Equal("Samples/loop.wav", saved.Clips[0].SourcePath);
        Assert.Equal("Samples/piano.wav", saved.Tracks[0].SamplerPath);
        Assert.Equal("Drums/kick.wav", saved.Tracks[0].DrumKit[0].SamplePath);
        // LibraryFolders and Favorites are left out of the project file, while plug-in StateData
        // is kept byte for byte.
        Assert.Empty(saved.LibraryFolders);
        Assert.Empty(saved.Favorites);
        Assert.Equal(new byte[] { 7, 8 }, saved.Tracks[0].Plugins[0].StateData);

        // The folder moves, and the kick is rearranged into another subfolder.
        string moved = dir + "-moved";
        Directory.Move(dir, moved);
        Directory.CreateDirectory(Path.Combine(moved, "Kit"));
        // The kick leaves the folder its saved path names, so finding it in Kit shows ResolveMedia
        // searches the moved folder for the file name.
        File.Move(Path.Combine(moved, "Drums", "kick.wav"), Path.Combine(moved, "Kit", "kick.wav"));
        File.WriteAllText(Path.Combine(moved, "song.evdelor"), json);

        var opened = JsonSerializer.Deserialize<PlaylistProject>(File.ReadAllText(Path.Combine(moved, "song.evdelor")))!;
        ProjectStore.ResolveMedia(opened, moved);

        Assert.Equal(Path.Combine(moved, "Samples", "loop.wav"), opened.Clips[0].SourcePath);
        Assert.Equal(Path.Combine(moved, "Samples", "piano.wav"), opened.Tracks[0].SamplerPath);
        Assert.Equal(Path.Combine(moved, "Kit", "kick.wav"), opened.Tracks[0].DrumKit[0].SamplePath);
    }

    [Fact]
    public void Autosave_IsRecoveredWithTheSameMedia()
    {
        // As MainWindow.WriteAutosave and OfferRecovery do it; the media lives outside the
        // autosave folder, so its path stays absolute.
        string take = Media.Dc(Path.Combine(Media.Dir("recordings"), "take.wav"), 0.1f, 0.1);
        var project = new PlaylistProject { TempoBpm = 97 };
        Media.AddTrack(project, new PlaylistClip { SourcePath = take, StartBar = 2 }).SamplerPath = take;

        ProjectStore.EnsureFolders();
        // The autosave is written and read just like a saved project, with AutosaveFolder as the
        // base for relative paths.
        File.WriteAllText(ProjectStore.AutosaveFile, ProjectStore.SerializeForDisk(project, ProjectStore.AutosaveFolder));
        var recovered = JsonSerializer.Deserialize<PlaylistProject>(File.ReadAllText(ProjectStore.AutosaveFile))!;
        ProjectStore.ResolveMedia(recovered, ProjectStore.AutosaveFolder);

        Assert.Equal(97, recovered.TempoBpm);
        Assert.Equal(take, recovered.Clips[0].SourcePath);
        Assert.Equal(take, recovered.Tracks[0].SamplerPath);
        // Track and clip Ids survive the round trip, so the clip stays on its track.
        Assert.Equal(recovered.Tracks[0].Id, recovered.Clips[0].TrackId);
    }

    [Fact]
    public void MidiImport_ReadsEachTrackAndChannelAsAPart_WithTheFilesTempo()
    {
        var events = new MidiEventCollection(1, 480);
        void Note(int track, int channel, int pitch, long tick, int length)
        {
            var on = new NoteOnEvent(tick, channel, pitch, 90, length);
            events.AddEvent(on, track);
            events.AddEvent(on.OffEvent!, track);
        }
        // Three tracks: 0 for tempo, 1 for Keys, 2 for Bass.
        for (int t = 0; t < 3; t++) events.AddTrack();
        events.AddEvent(new TempoEvent(600000, 0), 0);  // 100 BPM
        events.AddEvent(new TextEvent("Keys", MetaEventType.SequenceTrackName, 0), 1);
        Note(1, 1, 60, 480, 960);
        Note(1, 2, 64, 0, 480);
        events.AddEvent(new TextEvent("Bass", MetaEventType.SequenceTrackName, 0), 2);
        Note(2, 3, 40, 1920, 480);
        events.PrepareForExport();
        string path = Path.Combine(Media.Dir("midi"), "song.mid");
        MidiFile.Export(path, events);

        var parts = MidiImport.Read(path);

        // A track with notes on two channels becomes one part per channel, named with "ch" and the
        // channel; a track with one channel keeps its plain name.
        Assert.Equal(new[] { "Keys ch 1", "Keys ch 2", "Bass" }, parts.Select(p => p.Name));
        Assert.All(parts, p => Assert.Equal(100, p.Tempo));
        var n = Assert.Single(parts[0].Notes);
        // At 480 ticks a quarter note and 4 quarters a bar, tick 480 is bar 0.25 and 960 ticks are
        // 0.5 bar.
        Assert.Equal((60, 90, 0.25, 0.5), (n.Pitch, n.Velocity, n.StartBar, n.LengthBars));
        // Tick 1920 is four quarters, so the Bass note starts at bar 1.0; StartBar counts from 0.
        Assert.Equal(1.0, parts[2].Notes[0].StartBar);
        // The tempo an import adopts (GetFileBpm): the MIDI file's, or one an audio file names.
        Assert.Equal(100, FileTempo.Read(path));
        // An audio file's tempo comes from its name; a number without "bpm" gives 0.
        Assert.Equal(128, FileTempo.Read("Loops/drums_128bpm.wav"));
        Assert.Equal(0, FileTempo.Read("Loops/kick 909.wav"));
    }
}

[Collection("App")]
public class PluginAndSettingsTests
{
    [Fact]
    public void BuiltinEffects_FromSavedValues_ProcessAsSet()
    {
        PluginLoader.Rescan();
        // These four are the built-ins in this order; VST entries are left out by the "Built-in"
        // filter.
        Assert.Equal(new[] { "Evdelor Delay", "Evdelor Reverb", "Evdelor EQ", "Evdelor Compressor" },
            PluginLoader.DiscoveredPlugins.Where(d => d.AssemblyPath == "Built-in").Select(d => d.DisplayName));

        float[] Run<T>(int frames, Func<int, float> input, params (string Name, float Value)[] saved)
        {
            var fx = PluginLoader.GetOrCreate(Media.Builtin<T>(saved), 44100, 2)!;
            var buf = new float[frames * 2];
            for (int i = 0; i < frames; i++) buf[i * 2] = buf[i * 2 + 1] = input(i);
            fx.Process(buf, 0, buf.Length);
            return buf;
        }
        // Sums squared samples between two times; times count in frames, doubled for the
        // interleaved buffer.
        float Energy(float[] b, double from, double to) => b[(int)(from * 44100 * 2)..(int)(to * 44100 * 2)].Sum(x => x * x);
        Func<int, float> impulse = i => i == 0 ? 1f : 0f;

        // Delay: repeats every Time, each one Feedback times the last.
        var d = Run<EvdelorDelay>(44100, impulse, ("Time", 0.1f), ("Feedback", 0.5f), ("Mix", 1f));
        // Time 0.1 s is 4410 frames. With Mix 1 the dry impulse is gone (0 at frame 0), and the
        // echoes fall by Feedback 0.5 each time: 1, 0.5, 0.25. The last is read from the right
        // channel.
        Assert.Equal((0f, 1f, 0.5f, 0.25f), (d[0], d[4410 * 2], d[8820 * 2], d[13230 * 2 + 1]));

        // Reverb: the dry part by Mix, then a tail that dies away.
        var r = Run<EvdelorReverb>(88200, impulse, ("Mix", 0.5f));
        Assert.Equal(0.5f, r[0]);
        Assert.True(Energy(r, 0.05, 0.25) > 1e-6f);
        // The tail between 1.5 and 2 s holds under 1 % of the energy it had between 0.05 and 0.25
        // s.
        Assert.True(Energy(r, 1.5, 2) < Energy(r, 0.05, 0.25) / 100);

        // Compressor: a steady -6 dB over a -20 dB threshold at 4:1 settles 10.5 dB down, plus makeup.
        var c = Run<EvdelorCompressor>(44100, _ => 0.5f, ("Threshold", -20f), ("Ratio", 4f), ("Makeup", 6f));
        // 0.5 is about -6.02 dB, 14 dB over -20. At 4:1 only 3.5 dB of that remains, so the gain
        // falls 10.5 dB: 0.5 * 0.2985 * 1.995 ≈ 0.298 at the last sample.
        Assert.Equal(0.5 * Math.Pow(10, -10.5 / 20) * Math.Pow(10, 6 / 20.0), c[^1], 1e-3f);

        // EQ: Low Gain 12 dB lifts a sine far below its shelf by about x3.98; High Gain -12 dB
        // lowers one far above its shelf to about x0.25.
        var low = Run<EvdelorEQ>(44100, i => 0.1f * MathF.Sin(2 * MathF.PI * 20 * i / 44100), ("Low Freq", 400f), ("Low Gain", 12f));
        // Skipping the first 44100 values (22050 frames, 0.5 s) leaves the filter settled. A +12
        // dB shelf is 10^(12/20) ≈ 3.98, checked within 3 %.
        Assert.InRange(low[44100..].Max() / 0.1f, 3.98f * 0.97f, 3.98f * 1.03f);
        var high = Run<EvdelorEQ>(44100, i => 0.1f * MathF.Sin(2 * MathF.PI * 16000 * i / 44100), ("High Freq", 5000f), ("High Gain", -12f));
        // -12 dB is 10^(-12/20) ≈ 0.251.
        Assert.InRange(high[44100..].Max() / 0.1f, 0.24f, 0.27f);
    }

    [Fact]
    public void AnEffectTheProjectNoLongerHolds_IsLetGo()
    {
        PluginLoader.Rescan();
        using var engine = new AudioEngine();
        // The effect is created in a helper, so no local here keeps the state reachable.
        var effect = PlayWithADelay(engine);
        // The next edit hands the engine a project without it, as a delete or an undo does.
        engine.UpdateProject(new PlaylistProject());
        // Collect, run finalizers, collect again, so anything freed only after finalizing is gone
        // before the weak reference is checked.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        // The engine must drop every reference to a plug-in state once the project it gets no
        // longer holds it.
        Assert.False(effect.IsAlive);
    }

    /// <summary>
    /// NoInlining keeps the project and state in this method's own frame, so after it returns the
    /// JIT leaves nothing in the caller that keeps them alive.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static WeakReference PlayWithADelay(AudioEngine engine)
    {
        var project = new PlaylistProject();
        var state = Media.Builtin<EvdelorDelay>();
        Media.AddTrack(project).Plugins.Add(state);
        engine.UpdateProject(project);
        return new WeakReference(state);
    }

    [Fact]
    public void Vst3Folders_AreSaved_AndScanFindsFilesBundlesAndVst2Dlls_EachNameOnce()
    {
        AppPaths.EnsureReady();
        string root = Media.Dir("vstfolder");
        File.WriteAllText(Path.Combine(root, "Alpha.vst3"), "");
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        // The same name in another case and subfolder must be found only once.
        File.WriteAllText(Path.Combine(root, "sub", "alpha.VST3"), "");  // same name again
        string beta = Path.Combine(root, "Beta.vst3", "Contents", "x86_64-win", "Beta.vst3");
        Directory.CreateDirectory(Path.GetDirectoryName(beta)!);
        File.WriteAllText(beta, "");
        // A bundle with no binary in it is still found, and its path is the bundle folder.
        string gamma = Directory.CreateDirectory(Path.Combine(root, "Gamma.vst3", "Contents", "Resources")).Parent!.Parent!.FullName;
        File.WriteAllText(Path.Combine(root, "Delta.dll"), "");
        string solo = Path.Combine(Media.Dir("vstfile"), "Solo.vst3");
        File.WriteAllText(solo, "");

        Vst3PluginManager.AddPath(root);
        Vst3PluginManager.AddPath(root);
        Vst3PluginManager.AddPath(solo);
        Vst3PluginManager.AddPath(Path.Combine(root, "nowhere"));
        // Four adds, one of them a repeat, leave three entries in the saved list.
        Assert.Equal(3, JsonSerializer.Deserialize<List<string>>(File.ReadAllText(AppPaths.VstPathsFile))!.Count);

        var first = Vst3PluginManager.ScanAndCache();

        var found = Vst3PluginManager.DiscoveredPlugins.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        // Found are a file, a bundle's inner binary, a bare bundle, a VST2 DLL and a single file
        // added directly; the two Alpha entries count once.
        Assert.Equal(new[] { "Alpha", "Beta", "Delta", "Gamma", "Solo" }, found.Keys.Order(StringComparer.OrdinalIgnoreCase));
        // Added counts names that were not cached before; on a first scan all five are new.
        Assert.Equal((5, 5), (first.Total, first.Added));
        Assert.Equal(beta, found["Beta"].Path);
        Assert.Equal(gamma, found["Gamma"].Path);
        Assert.Equal(new[] { "Delta" }, found.Values.Where(p => p.IsVst2).Select(p => p.Name));

        Vst3PluginManager.RemovePath(root);
        var second = Vst3PluginManager.ScanAndCache();
        // With root removed only Solo remains, and since it was already cached, nothing is added.
        Assert.Equal((1, 0), (second.Total, second.Added));
        Assert.Equal(solo, Vst3PluginManager.DiscoveredPlugins[0].Path);
        // Removing the paths puts the saved list back for the other tests that share it.
        Vst3PluginManager.RemovePath(solo);
        Vst3PluginManager.RemovePath(Path.Combine(root, "nowhere"));
    }

    [Fact]
    public void AudioSettings_SaveNormalizedAndLoadBack_AndABadFileGivesDefaults()
    {
        try
        {
            AudioSettingsStore.Save(new AudioSettings { SampleRate = 96000, BufferFrames = 300, Limiter = false, CountIn = true, MidiInput = "Keys", OutputDeviceId = "out-1" });
            var s = AudioSettingsStore.Load();
            // Out-of-range values are normalized on save: 96000 Hz becomes 44100 and 300 frames
            // becomes 1024, while the other fields keep what was saved.
            Assert.Equal((44100, 1024, false, true, "Keys", "out-1"), (s.SampleRate, s.BufferFrames, s.Limiter, s.CountIn, s.MidiInput, s.OutputDeviceId));

            AudioSettingsStore.Save(new AudioSettings { SampleRate = 48000, BufferFrames = 256 });
            Assert.Equal((48000, 256), (AudioSettingsStore.Load().SampleRate, AudioSettingsStore.Load().BufferFrames));
            // A new engine reads the saved settings, so it opens at 48000 Hz.
            using (var engine = new AudioEngine()) Assert.Equal(48000, engine.SampleRate);  // the engine starts from them

            // A file that is not valid JSON makes Load return the defaults instead of throwing.
            File.WriteAllText(AppPaths.AudioSettingsFile, "{ not json");
            var d = AudioSettingsStore.Load();
            Assert.Equal((44100, 1024, true), (d.SampleRate, d.BufferFrames, d.Limiter));
        }
        finally
        {
            // Deleting the settings file in finally lets later tests in the collection start from
            // defaults even when an assertion fails.
            File.Delete(AppPaths.AudioSettingsFile);
        }
    }
}

// The capture and device callbacks are private; they are reached by reflection so no sound
// device is needed.
[Collection("App")]
public class InputMonitorTests
{
    /// <summary>
    /// The signature matches the private ReadCallback, so CreateDelegate can bind to it directly.
    /// </summary>
    private delegate int ReadCallback(Span<float> buffer);

    // The capture thread's hand-off to the monitor ring, the same value on both sides.
    private static void Capture(AudioEngine engine, IEnumerable<float> mono, int rate)
    {
        float[] stereo = mono.SelectMany(v => new[] { v, v }).ToArray();
        // ResampleToOutput receives interleaved stereo, the frame count and the input rate, as the
        // capture thread would pass them.
        typeof(AudioEngine).GetMethod("ResampleToOutput", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(engine, new object[] { stereo, stereo.Length / 2, rate });
    }

    // One output device callback.
    private static float[] Render(AudioEngine engine, int frames)
    {
        var buffer = new float[frames * 2];
        typeof(AudioEngine).GetMethod("ReadCallback", BindingFlags.Instance | BindingFlags.NonPublic)!
            .CreateDelegate<ReadCallback>(engine)(buffer);
        return buffer;
    }

    [Fact]
    public void WhatCameInWhileMonitoringWasOff_IsNotHeardOnceItIsOn()
    {
        using var engine = new AudioEngine();
        engine.InputMonitor = false;
        Capture(engine, Enumerable.Repeat(0.5f, 1024), engine.SampleRate);
        // This render takes whatever the off-state capture left, so the next capture starts from
        // an empty ring.
        Render(engine, 1024);

        engine.InputMonitor = true;
        Capture(engine, Enumerable.Repeat(0.25f, 1024), engine.SampleRate);
        // Only the 0.25 captured after monitoring was turned on is heard, scaled by the 0.8
        // monitor gain.
        Assert.Equal(0.25f * 0.8f, Render(engine, 1024)[0], 1e-6f);
    }

    [Fact]
    public void InputAtHalfTheOutputRate_ResamplesOnAcrossCaptureBuffers()
    {
        using var engine = new AudioEngine();
        engine.InputMonitor = true;
        // A ramp in two buffers of 64 frames: output frame n reads the ramp at n / 2, across the join too.
        Capture(engine, Enumerable.Range(0, 64).Select(i => i / 256f), engine.SampleRate / 2);
        Capture(engine, Enumerable.Range(64, 64).Select(i => i / 256f), engine.SampleRate / 2);
        var o = Render(engine, 512);
        // At half the rate each input frame covers two output frames, so output frame n reads the
        // ramp at n / 2, i.e. n / 512, joined without a step where the second buffer begins. Frame
        // 253 reads the input between frames 126 and 127.
        for (int n = 0; n < 254; n++) Assert.Equal(n / 512f * 0.8f, o[n * 2], 1e-6f);

        // One long buffer resamples to more frames than a 4096-frame batch holds: all of them come.
        using var second = new AudioEngine();
        second.InputMonitor = true;
        // 2100 frames at half the rate resample to about 4200 output frames, more than one
        // 4096-frame batch.
        Capture(second, Enumerable.Range(0, 2100).Select(i => i / 4096f), second.SampleRate / 2);
        o = Render(second, 4198);
        // All 4198 frames must follow n / 8192, so frames past the first batch are neither lost
        // nor repeated.
        for (int n = 0; n < 4198; n++) Assert.Equal(n / 8192f * 0.8f, o[n * 2], 1e-5f);
    }
}

public class MidiInputTests
{
    [Fact]
    public void NoteOnWithVelocityZero_EndsTheNoteAsANoteOffDoes()
    {
        // What the device's MidiIn raises: a note-on, the same key's note-on at velocity 0, a note-off.
        var service = new MidiInputService();
        // OnMessage is the private handler for MidiIn messages; it is called with a null sender
        // and a raw packed message, as the device would raise it.
        var received = typeof(MidiInputService).GetMethod("OnMessage", BindingFlags.Instance | BindingFlags.NonPublic)!;
        foreach (int raw in new[] { 0x643C90, 0x003C90, 0x403C80 })
            received.Invoke(service, new object?[] { null, new MidiInMessageEventArgs(raw, TimeSpan.Zero) });
        var got = new MidiMessage[4];
        // The buffer has room for four, so a count of 3 shows exactly one message per raw input
        // was queued.
        Assert.Equal(3, service.Drain(got));
        // The velocity-zero note-on comes out as On false, the same as the real note-off after it.
        Assert.Equal(new[] { true, false, false }, got[..3].Select(m => m.On));
        Assert.All(got[..3], m => Assert.Equal(60, m.Note));
    }
}
