/*
 * Drives live playback, input capture and offline export around a WASAPI player whose render
 * callback pulls every output buffer through ReadCallback. Transport requests from other threads
 * are queued as commands in a 64-slot ring under _cmdLock and applied at the start of each
 * callback, so the clock, fades and seek crossfades change only on the audio thread. Capture
 * buffers from the WASAPI recorder are decoded to stereo float, raise the input meter, are
 * resampled into a ring the render callback mixes as monitoring, and, while _writing is set, go to
 * a wave file and to peak buckets. Recording starts only after an arm command stamps the clock
 * position through a TaskCompletionSource, optionally after a count-in the callback counts down.
 * Export holds _processLock for its whole run, so the live callback emits silence meanwhile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using EVDELOR.Engine;

namespace EVDELOR;

public sealed class AudioEngine : IDisposable
{
    /// <summary>
    /// Held by the render callback around each buffer and by RenderOffline for a whole export; the
    /// callback only tries it with a zero timeout.
    /// </summary>
    private readonly object _processLock = new();
    /// <summary>
    /// Guards the command ring indices and count, shared by Enqueue on caller threads and
    /// DrainCommands on the audio thread.
    /// </summary>
    private readonly object _cmdLock = new();

    /// <summary>
    /// A and B carry frame positions: the seek target for CmdSeek, loop start and end for CmdLoop;
    /// the other kinds ignore them.
    /// </summary>
    private const int CmdPlay = 1, CmdStop = 2, CmdPause = 3, CmdSeek = 4, CmdLoop = 5, CmdArm = 6, CmdMidi = 7;
    /// <summary>
    /// Indexed with &amp; 63, so the length must stay 64 for the mask to match.
    /// </summary>
    private readonly Cmd[] _cmds = new Cmd[64];
    /// <summary>
    /// Read and write indices only ever increase and are masked on use; because 64 divides 2^32,
    /// masking stays correct after int wraparound. _cmdCount is the number of queued commands.
    /// </summary>
    private int _cmdRead, _cmdWrite, _cmdCount;

    private readonly struct Cmd
    {
        public int Kind { get; init; }
        public long A { get; init; }
        public long B { get; init; }
    }

    private readonly TransportClock _clock = new();
    private readonly ProjectRenderer _renderer = new();
    private readonly MeterBank _meters = new();
    /// <summary>
    /// Slot 0 is the master meter, slot i holds the id of snapshot track i-1, rebuilt by each
    /// UpdateProject.
    /// </summary>
    private readonly string[] _meterIds = new string[MeterBank.Max];
    private readonly PreviewMixer _preview = new();
    private readonly OutputEnvelope _env = new();
    private readonly SnapshotBuilder _builder = new();
    private readonly PluginHost _host = new();
    /// <summary>
    /// Interleaved stereo input already resampled to the output rate; capture thread writes, render
    /// callback reads.
    /// </summary>
    private readonly FloatRing _monitor = new(65536);

    /// <summary>
    /// Replaced as a whole by UpdateProject; the callback reads the reference once per buffer and
    /// renders from that one snapshot.
    /// </summary>
    private volatile RenderSnapshot _snap = new();
    private PlaylistProject? _project;

    private Callback? _callback;
    private WasapiPlayer? _player;
    /// <summary>
    /// Defaults only until the constructor's ApplySettings call overwrites them.
    /// </summary>
    private int _sampleRate = 44100;
    private int _bufferFrames = 1024;
    private bool _limiter = true;
    private readonly CountClick _countClick = new();

    /// <summary>
    /// The last 128 stereo frames sent out, kept so a seek can crossfade from them into the new
    /// position.
    /// </summary>
    private const int HistoryFrames = 128;
    private readonly float[] _history = new float[HistoryFrames * 2];
    /// <summary>
    /// Set to HistoryFrames by a seek and cleared after the next rendered buffer applies the
    /// crossfade.
    /// </summary>
    private int _xfade;

    /// <summary>
    /// While either is set, the first buffer whose envelope gain has fallen to 0.0008 or below
    /// pauses or stops the clock.
    /// </summary>
    private bool _stopAfterFade, _pauseAfterFade;
    // Where the clock rests once a stop fade ends: 0, or a seek queued behind the stop.
    private long _stopAt;
    /// <summary>
    /// Clock position in output frames, published by the callback after each buffer.
    /// </summary>
    private long _posSamples;
    private int _playingFlag, _pausedFlag;
    /// <summary>
    /// Player latency in output frames, subtracted from the reported position while playing.
    /// </summary>
    private long _latencySamples;

    /// <summary>
    /// Output frames of count-in clicks still to play; any value above zero means a count-in is
    /// running and the normal render is skipped.
    /// </summary>
    private int _countInLeft;
    private int _countInTotal;
    /// <summary>
    /// Completed with true by the callback when the count reaches zero, or with false when a
    /// count-in is cancelled or the engine is disposed.
    /// </summary>
    private TaskCompletionSource<bool>? _countInTcs;

    public bool IsPlaying => Volatile.Read(ref _playingFlag) == 1;
    public bool IsPaused => Volatile.Read(ref _pausedFlag) == 1;
    public bool IsRecording => Volatile.Read(ref _recordingFlag) == 1;
    public bool IsMidiArmed => Volatile.Read(ref _midiArmed) == 1;
    /// <summary>
    /// True from the start of a count-in until recording or MIDI arming ends.
    /// </summary>
    public bool IsRecordActive => IsRecording || IsCountIn || IsMidiArmed;
    public bool IsCountIn => Volatile.Read(ref _countInLeft) > 0;
    public bool UseMetronome { get; set; }
    public bool CountInEnabled { get; set; }
    public bool InputMonitor { get; set; }
    public int SampleRate => _sampleRate;
    public float InputLevel => Volatile.Read(ref _peakMeter);
    /// <summary>
    /// Counted in capture frames, so it divides by the capture rate rather than the output rate.
    /// </summary>
    public double RecordedSeconds => _recordedFrames / (double)Math.Max(1, _captureRate);
    public double OutputLatencySeconds => _outputLatencySec;
    public double InputLatencySeconds => _inputLatencySec;

    /// <summary>
    /// While playing, the output latency is subtracted so the position matches what is being heard,
    /// clamped at zero. Example: 48000 Hz with 10 ms latency removes 480 frames; a raw position of
    /// 300 then reads as 0 seconds.
    /// </summary>
    public double PositionSeconds
    {
        get
        {
            long pos = Volatile.Read(ref _posSamples);
            if (Volatile.Read(ref _playingFlag) == 1)
            {
                pos = Math.Max(0, pos - Volatile.Read(ref _latencySamples));
            }
            return pos / (double)Math.Max(1, _sampleRate);
        }
    }

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;
    public event EventHandler<string>? DeviceLost;
    
    public Func<PluginState, OwnVST3Host.ThreadedVst3Wrapper?>? VstProviderCallback { get; set; }

    private MMDeviceEnumerator? _devices;
    private MMDeviceNotificationClient? _notify;
    /// <summary>
    /// Stays open between takes; _writing, not the recorder's lifetime, decides whether captured
    /// audio reaches the file.
    /// </summary>
    private WasapiRecorder? _recorder;
    private WaveFileWriter? _writer;
    private readonly object _writeLock = new();
    /// <summary>
    /// Path of the current or last take, reused by EndRecordingAsync and DiscardTakeAsync.
    /// </summary>
    private string _recordPath = "";
    /// <summary>
    /// Sample rate the input device actually negotiated; the take file and recorded-frame counts
    /// use this rate.
    /// </summary>
    private int _captureRate = 44100;

    private readonly object _peakLock = new();
    /// <summary>
    /// One value per 256 captured frames of the current take, read by CopyPeaks for a live
    /// waveform.
    /// </summary>
    private readonly List<float> _peaks = new();
    private float _bucketPeak;
    private int _bucketFill;
    /// <summary>
    /// Fractional source-frame position carried between capture buffers by ResampleToOutput; it can
    /// be negative, down to -1, at the start of a buffer.
    /// </summary>
    private double _resampleCursor;
    private float _resampleLastL, _resampleLastR;

    private string? _outputId, _inputId;
    /// <summary>
    /// _reconfiguring and _closing silence stop events during reopen and disposal; _lossRaised lets
    /// DeviceLost fire once until the next successful output open; _exporting keeps the plugin host
    /// from disposing plugins during an export.
    /// </summary>
    private int _reconfiguring, _closing, _lossRaised, _exporting;

    /// <summary>
    /// Task.Run starts the async call on a thread-pool thread, away from the caller's
    /// synchronization context, and the caller blocks until it ends; any exception gives null.
    /// </summary>
    public static byte[]? TryGetState(OwnVST3Host.ThreadedVst3Wrapper wrapper)
    {
        try { return Task.Run(() => wrapper.GetStateAsync()).GetAwaiter().GetResult(); } catch { return null; }
    }

    /// <summary>
    /// Same blocking pattern as TryGetState; any exception gives false.
    /// </summary>
    public static bool TrySetState(OwnVST3Host.ThreadedVst3Wrapper wrapper, byte[] data)
    {
        try { return Task.Run(() => wrapper.SetStateAsync(data)).GetAwaiter().GetResult(); } catch { return false; }
    }

    /// <summary>
    /// The host's dispose guard and republish callback are wired before settings load, and device
    /// notifications start first so Resolve can reuse that enumerator.
    /// </summary>
    public AudioEngine()
    {
        _host.CanDispose = () => Volatile.Read(ref _exporting) == 0;
        _host.Attach(SynchronizationContext.Current, Republish);
        TryListenForDevices();
        ApplySettings(AudioSettingsStore.Load());
    }

    /// <summary>
    /// Change flags are computed before the fields are overwritten, since they compare against the
    /// old values. A null player or recorder forces a reopen, so the constructor's first call
    /// always opens both devices.
    /// </summary>
    public void ApplySettings(AudioSettings settings)
    {
        settings = settings.Normalized();
        bool reopenOutput = settings.SampleRate != _sampleRate
            || settings.BufferFrames != _bufferFrames
            || settings.OutputDeviceId != _outputId
            || _player is null;
        bool sampleRateChanged = settings.SampleRate != _sampleRate;
        bool reopenInput = settings.InputDeviceId != _inputId || _recorder is null;

        _sampleRate = settings.SampleRate;
        _bufferFrames = settings.BufferFrames;
        _outputId = settings.OutputDeviceId;
        _inputId = settings.InputDeviceId;
        _limiter = settings.Limiter;
        CountInEnabled = settings.CountIn;
        InputMonitor = settings.InputMonitor;
        _host.SampleRate = _sampleRate;

        if (sampleRateChanged)
        {
            // Fire-and-forget plugin retarget to the new rate; RetargetSafe swallows any failure.
            _ = RetargetSafe();
        }
        if (reopenOutput)
        {
            ReopenOutput();
        }
        if (reopenInput)
        {
            // If the reopen fails _recorder stays null; BeginRecordingAsync tries again through
            // OpenInput.
            CloseInput();
            EnsureInput();
        }
        // Rebuilds the snapshot so a new sample rate or limiter setting takes effect for the
        // current project.
        if (_project is not null)
        {
            UpdateProject(_project);
        }
    }

    /// <summary>
    /// Frees plugins the project no longer uses, builds a live snapshot with mute/solo applied,
    /// refreshes the meter-id table, and only then publishes the snapshot by one reference write.
    /// </summary>
    public void UpdateProject(PlaylistProject project)
    {
        _project = project;
        _host.ReleaseUnused(project);

        RenderSnapshot built = _builder.Build(
            project,
            onlyClips: null,
            applyMuteSolo: true,
            metronome: UseMetronome,
            limiter: _limiter,
            offline: false,
            sampleRate: _sampleRate,
            bind: _host.Bind);

        string[] trackIds = new string[built.Tracks.Length];
        for (int t = 0; t < trackIds.Length; t++)
        {
            trackIds[t] = built.Tracks[t].Id;
        }
        // With three tracks, slots 1 to 3 get their ids and every later slot is set to null, so a
        // stale id from a larger project no longer matches.
        _meterIds[0] = "master";
        for (int i = 1; i < MeterBank.Max; i++)
        {
            _meterIds[i] = i - 1 < trackIds.Length ? trackIds[i - 1]! : null!;
        }

        _snap = built;
    }

    /// <summary>
    /// Linear ordinal search of the meter-id table; an unknown id returns false with all outputs
    /// zero. Clip reads true while the bank's clip hold is above zero.
    /// </summary>
    public bool TryReadMeter(string id, out float peak, out float rms, out bool clip)
    {
        peak = 0f;
        rms = 0f;
        clip = false;
        for (int i = 0; i < MeterBank.Max; i++)
        {
            if (string.Equals(_meterIds[i], id, StringComparison.Ordinal))
            {
                peak = _meters.Peak[i];
                rms = _meters.Rms[i];
                clip = _meters.ClipHold[i] > 0;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Queued in this order, the seek is applied before play in the same drain, so playback starts
    /// at the new position.
    /// </summary>
    public void Play(PlaylistProject project, double positionSeconds)
    {
        EnsureOutput();
        UpdateProject(project);
        Seek(positionSeconds);
        Enqueue(CmdPlay, 0, 0);
    }

    /// <summary>
    /// The clock keeps running until the 5 ms fade-out reaches near silence, then the callback
    /// pauses it.
    /// </summary>
    public void Pause()
    {
        Enqueue(CmdPause, 0, 0);
    }

    /// <summary>
    /// Clears any pending stop or pause and fades back in from the current clock position.
    /// </summary>
    public void Resume()
    {
        EnsureOutput();
        Enqueue(CmdPlay, 0, 0);
    }

    /// <summary>
    /// Fades out, then the callback stops the clock and parks it at frame 0, or at a seek queued
    /// behind the stop.
    /// </summary>
    public void Stop() => Enqueue(CmdStop, 0, 0);

    /// <summary>
    /// Negative seconds clamp to 0; 1.5 s at 44100 Hz queues frame 66150.
    /// </summary>
    public void Seek(double seconds) => Enqueue(CmdSeek, SecondsToFrames(seconds), 0);

    /// <summary>
    /// An empty, reversed or negative range is queued as -1, -1 for the clock instead of real
    /// bounds.
    /// </summary>
    public void SetLoop(double startSeconds, double endSeconds)
    {
        if (endSeconds <= startSeconds || startSeconds < 0)
        {
            Enqueue(CmdLoop, -1, -1);
            return;
        }
        Enqueue(CmdLoop, SecondsToFrames(startSeconds), SecondsToFrames(endSeconds));
    }

    /// <summary>
    /// Writes onto the published snapshot directly rather than through the command queue, clamped
    /// to 0 through 1.5.
    /// </summary>
    public void SetVolume(float volume)
    {
        RenderSnapshot? snapshot = _snap;
        if (snapshot is not null)
        {
            snapshot.MasterVolume = Math.Clamp(volume, 0f, 1.5f);
        }
    }

    /// <summary>
    /// Converts the MIDI pitch with 69 as 440 Hz and twelve steps per octave: pitch 60 gives about
    /// 261.63 Hz. The note is given eight seconds of output frames, and a null patch falls back to
    /// a default one.
    /// </summary>
    public void PreviewPatch(int pitch, SynthPatch patch)
    {
        if (patch is null)
        {
            patch = new SynthPatch();
        }
        EnsureOutput();
        double frequency = 440.0 * Math.Pow(2.0, (pitch - 69) / 12.0);
        _preview.TriggerPatch(_sampleRate, frequency, 0.9f, _sampleRate * 8, patch.Wave, patch.Cutoff, patch.Resonance, pitch);
    }

    public void ReleasePreview(int pitch) => _preview.ReleasePitch(pitch);

    /// <summary>
    /// An empty list is returned when the plugin can't be loaded.
    /// </summary>
    public async Task<List<(string name, int id)>> GetVstParametersAsync(PluginState state)
    {
        OwnVST3Host.ThreadedVst3Wrapper? wrapper = await _host.GetOrLoadAsync(state);
        if (wrapper is null) return new List<(string, int)>();
        var parameters = await wrapper.GetAllParametersAsync();
        var list = new List<(string, int)>();
        foreach (var p in parameters) list.Add((p.Name, p.Id));
        return list;
    }

    /// <summary>
    /// With an existing sample file, the playback ratio is relative to pitch 60: pitch 72 plays at
    /// ratio 2.0 and pitch 48 at 0.5. Without one, a synth voice plays at the pitch's frequency.
    /// Either way the voice gets eight seconds of output frames.
    /// </summary>
    public void PreviewNote(PlaylistProject project, int pitch, string? samplerPath)
    {
        int rate = _sampleRate;
        int length = rate * 8;
        if (!string.IsNullOrEmpty(samplerPath) && File.Exists(samplerPath))
        {
            (float[] samples, int channels, int sampleRate) = LoadPreviewSample(samplerPath);
            double ratio = Math.Pow(2.0, (pitch - 60) / 12.0);
            _preview.TriggerSample(samples, channels, sampleRate, rate, ratio, 0.9f, length, pitch);
        }
        else
        {
            double frequency = 440.0 * Math.Pow(2.0, (pitch - 69) / 12.0);
            _preview.TriggerSynth(rate, frequency, 0.9f, length, pitch);
        }
    }

    /// <summary>
    /// Unreadable files load as an empty sample and return early here.
    /// </summary>
    public void PreviewAudioFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return;
        }
        (float[] samples, int channels, int sampleRate) = LoadPreviewSample(filePath);
        if (samples.Length == 0)
        {
            return;
        }
        int frames = samples.Length / Math.Max(1, channels);
        // Source length is rescaled to output frames and capped at ten seconds: two seconds of
        // 48000 Hz audio is 96000 frames, which becomes 88200 frames at a 44100 Hz output.
        int length = Math.Min(_sampleRate * 10, Math.Max(1, (int)(frames * (_sampleRate / (double)Math.Max(1, sampleRate)))));
        _preview.TriggerSample(samples, channels, sampleRate, _sampleRate, 1.0, 0.8f, length, -1);
    }

    /// <summary>
    /// Begins capturing input into <paramref name="path"/>.
    /// With <paramref name="countIn"/>, waits one measure of clicks before
    /// opening the writer, so the count itself stays out of the file.
    /// </summary>
    public async Task<RecordResult> BeginRecordingAsync(string path, PlaylistProject project, bool countIn)
    {
        // Order matters: output must run for the arm command to be drained, the snapshot is
        // rebuilt, input is opened, the optional count-in plays, the file is created, and only
        // then is the callback asked to arm.
        try
        {
            EnsureOutput();
            if (_player is null)
            {
                return Fail(path, "Couldn't open the playback device.");
            }

            UpdateProject(project);

            string? openError = OpenInput();
            if (openError is not null || _recorder is null)
            {
                string detail = openError ?? "No input device is available.";
                AppLog.Write("record open failed: " + detail);
                return Fail(path, "Couldn't open the input device. " + detail);
            }

            // A count-in only runs when the transport is stopped; recording into running playback
            // arms at once.
            if (countIn && Volatile.Read(ref _playingFlag) == 0)
            {
                AppLog.Write("record count-in");
                CountInResult counted = await WaitForCountInAsync(project.TempoBpm).ConfigureAwait(false);
                if (counted == CountInResult.Cancelled)
                {
                    return new RecordResult { Cancelled = true, Path = path };
                }
                if (counted == CountInResult.TimedOut)
                {
                    return Fail(path, "Count-in didn't finish. Check that the output device is running.");
                }
            }

            // Create/truncate the file before anything counts as recording.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Stereo float at the capture rate, matching what OnCapture writes after decoding
            // every input to stereo.
            var format = WaveFormat.CreateIeeeFloatWaveFormat(Math.Max(1, _captureRate), 2);
            lock (_writeLock)
            {
                _writer?.Dispose();
                _writer = new WaveFileWriter(path, format);
                _recordPath = path;
                // Writing stays off until the CmdArm command turns it on in the callback, so the
                // first written frame lines up with the stamped position.
                _writing = false;
            }

            // Leftover buckets and a partial bucket from the previous take are cleared so the live
            // waveform starts empty.
            lock (_peakLock)
            {
                _peaks.Clear();
                _bucketPeak = 0;
                _bucketFill = 0;
            }
            Interlocked.Exchange(ref _recordedFrames, 0);
            _resampleCursor = 0;

            // The callback stamps the position it began on; that position, plus
            // the device latency, places the take against the transport.
            var armed = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Stored before the command is queued so the callback always finds it when it applies
            // CmdArm.
            _armTcs = armed;
            Enqueue(CmdArm, 0, 0);

            Task firstFrame = armed.Task;
            // If the callback doesn't run within two seconds, the output is treated as stalled and
            // the new file is removed.
            Task waited = await Task.WhenAny(firstFrame, Task.Delay(2000)).ConfigureAwait(false);
            if (waited != firstFrame)
            {
                await DiscardTakeAsync().ConfigureAwait(false);
                AppLog.Write("record arm timed out");
                return Fail(path, "Recording didn't start. The output device did not respond. Check Preferences → Audio.");
            }

            // The stamped value is in output frames, so it is divided by the output rate, not the
            // capture rate.
            _recordStartSeconds = armed.Task.Result / (double)Math.Max(1, _sampleRate);
            // Both latencies are returned with the result so the take can be shifted against the
            // transport.
            _outputLatencySec = (_player?.LatencyMilliseconds ?? 0) / 1000.0;
            _inputLatencySec = _recorder!.LatencyMilliseconds / 1000.0;
            Volatile.Write(ref _recordingFlag, 1);
            AppLog.Write($"record started path={path} rate={_captureRate} start={_recordStartSeconds:F3}s latency={_outputLatencySec + _inputLatencySec:F3}s");
            return new RecordResult
            {
                Success = true,
                Path = path,
                StartSeconds = _recordStartSeconds,
                LatencySeconds = _outputLatencySec + _inputLatencySec
            };
        }
        catch (Exception e)
        {
            // Any failure after the file was opened removes it, so no partial take is left behind.
            await DiscardTakeAsync().ConfigureAwait(false);
            AppLog.Write("record start error: " + e.Message);
            return Fail(path, "Couldn't start recording. " + e.Message);
        }
    }

    private enum CountInResult { Done, Cancelled, TimedOut }

    /// <summary>
    /// The count-in is four beats long. Example: if SamplesPerBeat returns 24000, total is 96000
    /// frames, which takes 94 buffers of 1024 frames.
    /// </summary>
    private async Task<CountInResult> WaitForCountInAsync(double tempoBpm)
    {
        double samplesPerBeat = MetronomeMath.SamplesPerBeat(tempoBpm, _sampleRate);
        int total = Math.Max(1, (int)Math.Round(samplesPerBeat * 4.0));
        var wait = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The completion source and total are set before _countInLeft goes positive, because the
        // callback reads the count first and completes the source when it reaches zero.
        _countInTcs = wait;
        _countInTotal = total;
        Volatile.Write(ref _countInLeft, total);
        Task done = wait.Task;
        // Eight seconds is the limit; if the callback isn't running, the count never drains.
        Task waited = await Task.WhenAny(done, Task.Delay(TimeSpan.FromSeconds(8))).ConfigureAwait(false);
        if (waited != done)
        {
            // Clearing the count on timeout returns the callback to normal rendering.
            Volatile.Write(ref _countInLeft, 0);
            _countInTcs = null;
            AppLog.Write("count-in timed out");
            return CountInResult.TimedOut;
        }
        // True comes from the callback finishing the count, false from a cancel in
        // EndRecordingAsync, DisarmMidiRecording or Dispose.
        return wait.Task.Result ? CountInResult.Done : CountInResult.Cancelled;
    }

    /// <summary>
    /// Same arming path as audio recording without opening input or a file; CmdMidi starts the
    /// clock and stamps the position but leaves _writing off.
    /// </summary>
    public async Task<RecordResult> ArmMidiRecordingAsync(PlaylistProject project, bool countIn)
    {
        try
        {
            EnsureOutput();
            if (_player is null)
            {
                return Fail("", "Couldn't open the playback device.");
            }

            UpdateProject(project);

            if (countIn && Volatile.Read(ref _playingFlag) == 0)
            {
                AppLog.Write("midi record count-in");
                CountInResult counted = await WaitForCountInAsync(project.TempoBpm).ConfigureAwait(false);
                if (counted == CountInResult.Cancelled)
                {
                    return new RecordResult { Cancelled = true };
                }
                if (counted == CountInResult.TimedOut)
                {
                    return Fail("", "Count-in didn't finish. Check that the output device is running.");
                }
            }

            var armed = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
            _armTcs = armed;
            Enqueue(CmdMidi, 0, 0);

            Task waited = await Task.WhenAny(armed.Task, Task.Delay(2000)).ConfigureAwait(false);
            if (waited != armed.Task)
            {
                return Fail("", "The audio device is not responding.");
            }

            _recordStartSeconds = armed.Task.Result / (double)Math.Max(1, _sampleRate);
            Volatile.Write(ref _midiArmed, 1);
            return new RecordResult { Success = true, StartSeconds = _recordStartSeconds };
        }
        catch (Exception e)
        {
            Volatile.Write(ref _midiArmed, 0);
            return Fail("", "Couldn't start MIDI recording. " + e.Message);
        }
    }

    /// <summary>
    /// During a count-in that hasn't armed yet, completing with false makes the waiting arm call
    /// return Cancelled. Otherwise the take spans from the stamped start to the latency-corrected
    /// position, never below zero.
    /// </summary>
    public RecordResult DisarmMidiRecording()
    {
        if (IsCountIn && !IsMidiArmed)
        {
            Volatile.Write(ref _countInLeft, 0);
            _countInTcs?.TrySetResult(false);
            _countInTcs = null;
            return new RecordResult { Cancelled = true };
        }
        Volatile.Write(ref _midiArmed, 0);
        double start = _recordStartSeconds;
        double end = PositionSeconds;
        return new RecordResult
        {
            Success = true,
            StartSeconds = start,
            DurationSeconds = Math.Max(0, end - start)
        };
    }

    /// <summary>Stops capture and finalizes the file. Takes that are too
    /// short are deleted and reported as failed.</summary>
    public async Task<RecordResult> EndRecordingAsync()
    {
        // Cancelling during the count-in never created the file, so only the planned path is
        // returned.
        if (IsCountIn && !IsRecording)
        {
            Volatile.Write(ref _countInLeft, 0);
            _countInTcs?.TrySetResult(false);
            _countInTcs = null;
            return new RecordResult { Cancelled = true, Path = _recordPath };
        }
        // Writing is switched off before the writer is detached under _writeLock, so OnCapture,
        // which rechecks both under that lock, can't write to a writer being disposed.
        _writing = false;
        Volatile.Write(ref _recordingFlag, 0);
        string path = _recordPath;
        double start = _recordStartSeconds;
        double latency = _outputLatencySec + _inputLatencySec;
        long frames = Interlocked.Read(ref _recordedFrames);

        WaveFileWriter? writer;
        lock (_writeLock)
        {
            writer = _writer;
            _writer = null;
        }
        if (writer is not null)
        {
            try
            {
                // Disposing the writer finishes the wave header; it runs on the thread pool so the
                // caller's thread doesn't block on the file.
                await Task.Run(writer.Dispose).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                return Fail(path, "Couldn't save the recording. " + e.Message);
            }
        }

        double duration = frames / (double)Math.Max(1, _captureRate);
        AppLog.Write($"record stopped frames={frames} duration={duration:F3}s path={path}");
        // Takes under a twentieth of a second are deleted: at 48000 Hz capture, fewer than 2400
        // frames is rejected.
        if (frames < _captureRate / 20 || !File.Exists(path))
        {
            TryDelete(path);
            AppLog.Write("record rejected: too short or missing file");
            return Fail(path, "Recording is too short. Check the input device and that the microphone is not muted.");
        }
        return new RecordResult
        {
            Success = true,
            Path = path,
            StartSeconds = start,
            DurationSeconds = duration,
            LatencySeconds = latency
        };
    }

    /// <summary>
    /// Copies the peak buckets of the take being recorded, folded down to
    /// fit <paramref name="dest"/> when there are more buckets than slots.
    /// Returns how many values were written.
    /// </summary>
    public int CopyPeaks(float[] dest)
    {
        lock (_peakLock)
        {
            // An empty take or empty destination copies nothing and returns 0.
            if (_peaks.Count == 0 || dest.Length == 0)
            {
                return 0;
            }
            if (_peaks.Count <= dest.Length)
            {
                for (int i = 0; i < _peaks.Count; i++)
                {
                    dest[i] = _peaks[i];
                }
                return _peaks.Count;
            }
            // Each slot keeps the highest bucket in its share of the range. Example: 1000 buckets
            // into 300 slots puts buckets 0–2 in slot 0, 3–5 in slot 1 and 6–9 in slot 2.
            for (int d = 0; d < dest.Length; d++)
            {
                int start = (int)((long)d * _peaks.Count / dest.Length);
                int end = (int)((long)(d + 1) * _peaks.Count / dest.Length);
                if (end <= start)
                {
                    end = start + 1;
                }
                float highest = 0f;
                for (int i = start; i < end && i < _peaks.Count; i++)
                {
                    if (_peaks[i] > highest)
                    {
                        highest = _peaks[i];
                    }
                }
                dest[d] = highest;
            }
            return dest.Length;
        }
    }

    public bool TryGetVstPlugin(PluginState state, out OwnVST3Host.ThreadedVst3Wrapper? wrapper)
        => _host.TryGet(state, out wrapper);

    public Task<OwnVST3Host.ThreadedVst3Wrapper?> GetOrLoadVstAsync(PluginState state)
        => _host.GetOrLoadAsync(state);

    public void PinVst(PluginState state) => _host.Pin(state);
    public void UnpinVst(PluginState state) => _host.Unpin(state);
    public void RetireVst(PluginState state) => _host.Retire(state);
    /// <summary>
    /// 240/bpm is the length of a four-beat bar in seconds, and StartBar counts from 1. At 120 bpm
    /// a clip at bar 5 lasting 2 bars ends at 6 bars, or 12 s, which is 529200 frames at 44100 Hz.
    /// Exports are never shorter than four bars.
    /// </summary>
    public void ExportToWav(PlaylistProject project, string filePath)
    {
        // Cover the whole timeline, not just the last clip.
        double bpm = Math.Max(1.0, project.TempoBpm);
        double secondsPerBar = 240.0 / bpm;

        double lengthBars = 4.0;
        if (project.Clips.Count > 0)
        {
            lengthBars = Math.Max(lengthBars, project.Clips.Max(c => c.StartBar - 1 + c.LengthBars));
        }
        long totalFramesNeeded = (long)(lengthBars * secondsPerBar * _sampleRate);

        RenderOffline(project, only: null, muteSolo: true, path: filePath, musicalFrames: totalFramesNeeded);
    }

    /// <summary>
    /// Covers from the earliest clip start to the latest clip end, renders only these clips and
    /// ignores mute and solo.
    /// </summary>
    public void ExportConsolidatedAudio(PlaylistProject project, List<PlaylistClip> clips, string outputPath)
    {
        if (clips.Count == 0)
        {
            return;
        }

        double bpm = Math.Max(1.0, project.TempoBpm);
        double secondsPerBar = 240.0 / bpm;

        double startBar = clips.Min(c => c.StartBar);
        double endBar = clips.Max(c => c.StartBar + c.LengthBars);
        long totalFramesNeeded = (long)Math.Max(1.0, (endBar - startBar) * secondsPerBar * _sampleRate);

        RenderOffline(project, only: clips, muteSolo: false, path: outputPath, musicalFrames: totalFramesNeeded);
    }

    private void RenderOffline(PlaylistProject project, List<PlaylistClip>? only, bool muteSolo, string path, long musicalFrames)
    {
        // Hold the plugin reap off until the export releases the locks it takes.
        Interlocked.Exchange(ref _exporting, 1);
        try
        {
        // While this lock is held the live callback outputs silence, and queued transport commands
        // wait, because only the callback drains them.
        lock (_processLock)
        {
            RenderSnapshot exportSnapshot = _builder.Build(
                project, only, muteSolo, metronome: false, limiter: _limiter, offline: true,
                sampleRate: _sampleRate, bind: _host.Bind);

            // A second renderer, so the live one keeps its continuity target.
            var exportRenderer = new ProjectRenderer();
            exportRenderer.SnapToTargets(exportSnapshot);

            var transport = new TransportClock();
            // An eighth of a second before frame 0 is rendered and thrown away, so effects and
            // voices are already running at the start: 5512 frames at 44100 Hz.
            int warmup = _sampleRate / 8;
            transport.Seek(-warmup, clampZero: false);
            transport.Play();

            // Tails still sounding at the musical end ride past it rather than
            // getting cut, so feedback and reverb tails are kept.
            const int FrameBlock = 2048;
            const int MaxExtraSeconds = 4;
            var scratch = new float[FrameBlock * 2];

            int remaining = warmup;
            while (remaining > 0)
            {
                int frames = Math.Min(FrameBlock, remaining);
                exportRenderer.Render(exportSnapshot, transport, scratch.AsSpan(0, frames * 2), false, null);
                remaining -= frames;
            }
            // Back to frame 0 after the warmup.
            transport.Seek(0, clampZero: true);

            var outFormat = WaveFormat.CreateIeeeFloatWaveFormat(_sampleRate, 2);
            // GetFullPath lets a bare file name still resolve to a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using var writer = new WaveFileWriter(path, outFormat);

            // The musical part is written in blocks of up to 2048 frames, the last block cut to
            // what remains.
            long musical = Math.Max(0, musicalFrames);
            while (musical > 0)
            {
                int frames = (int)Math.Min(FrameBlock, musical);
                exportRenderer.Render(exportSnapshot, transport, scratch.AsSpan(0, frames * 2), false, null);
                writer.WriteSamples(scratch, 0, frames * 2);
                musical -= frames;
            }

            // The tail ends once half a second of consecutive blocks peak below 0.0001, or after
            // four extra seconds. Counting is in whole 2048-frame blocks: at 44100 Hz the grace of
            // 22050 frames needs 11 quiet blocks, and the cap allows up to 87 blocks, slightly
            // past four seconds.
            int quiet = 0;
            int extra = _sampleRate * MaxExtraSeconds;
            int graceFrames = _sampleRate / 2;
            for (int written = 0; written < extra && quiet < graceFrames; written += FrameBlock)
            {
                exportRenderer.Render(exportSnapshot, transport, scratch.AsSpan(0, FrameBlock * 2), false, null);
                writer.WriteSamples(scratch, 0, FrameBlock * 2);

                float peak = 0f;
                for (int i = 0; i < FrameBlock * 2; i++)
                {
                    float a = MathF.Abs(scratch[i]);
                    if (a > peak)
                    {
                        peak = a;
                    }
                }
                quiet = peak < 0.0001f ? quiet + FrameBlock : 0;
            }
        }
        }
        finally
        {
            Interlocked.Exchange(ref _exporting, 0);
        }
    }

    /// <summary>
    /// Called by the plugin host through Attach; rebuilds the snapshot from the last project given
    /// to UpdateProject.
    /// </summary>
    private void Republish()
    {
        if (_project is not null)
        {
            UpdateProject(_project);
        }
    }

    private async Task RetargetSafe()
    {
        try { await _host.RetargetAsync(_sampleRate).ConfigureAwait(false); }
        catch (Exception) { }
    }

    /// <summary>
    /// Always reports a full buffer, silence included, whether the lock is busy or rendering
    /// throws.
    /// </summary>
    private int ReadCallback(Span<float> buffer)
    {
        try
        {
            // While the lock is held elsewhere (an export), emit silence
            // ourselves and say we filled the buffer.
            if (!Monitor.TryEnter(_processLock, 0))
            {
                buffer.Clear();
                return buffer.Length;
            }

            try
            {
                RenderLocked(buffer);
            }
            finally
            {
                Monitor.Exit(_processLock);
            }
        }
        catch (Exception)
        {
            buffer.Clear();
        }

        return buffer.Length;
    }

    private void RenderLocked(Span<float> buffer)
    {
        // Commands are applied before anything renders, so a seek or stop takes effect in this
        // same buffer.
        DrainCommands();

        int frames = buffer.Length / 2;

        int countIn = Volatile.Read(ref _countInLeft);
        // During a count-in the clock is not advanced; only clicks, preview voices and input
        // monitoring are heard.
        if (countIn > 0)
        {
            buffer.Clear();
            RenderCountIn(buffer, frames);
            int left = countIn - frames;
            if (left < 0) left = 0;
            Volatile.Write(ref _countInLeft, left);
            if (left == 0)
            {
                _countInTcs?.TrySetResult(true);
            }
            PublishTransport();
            MixMonitorAndPreview(buffer);
            return;
        }

        RenderSnapshot snapshot = _snap;
        // The click sounds if either the snapshot or the property asks for it, and only while the
        // clock runs.
        bool metronome = snapshot.Metronome || UseMetronome;
        _renderer.Render(snapshot, _clock, buffer, metronome && _clock.IsPlaying, _meters);

        // The crossfade runs before the envelope, over at most one buffer of frames.
        if (_xfade > 0)
        {
            Crossfade.Apply(buffer, _history.AsSpan(), Math.Min(_xfade, frames));
            _xfade = 0;
        }
        // History is taken after the envelope but before preview and monitoring are mixed in.
        _env.Apply(buffer);
        RememberHistory(buffer, frames);

        if (_stopAfterFade || _pauseAfterFade)
        {
            // Stopping parks the clock at _stopAt only once the fade has reached near silence.
            if (_env.Gain <= 0.0008f)
            {
                if (_pauseAfterFade)
                {
                    _clock.Pause();
                }
                else
                {
                    _clock.Stop();
                    _clock.Seek(_stopAt);
                }
                _stopAfterFade = false;
                _pauseAfterFade = false;
            }
        }

        PublishTransport();

        // Preview and monitoring are mixed after the envelope, so they stay audible while the
        // transport is stopped or faded out.
        MixMonitorAndPreview(buffer);

        DecayMeter();
    }

    /// <summary>
    /// Written every buffer, count-in included, so PositionSeconds and IsPlaying follow the audio
    /// thread.
    /// </summary>
    private void PublishTransport()
    {
        Volatile.Write(ref _posSamples, _clock.Position);
        Volatile.Write(ref _playingFlag, _clock.IsPlaying ? 1 : 0);
    }

    /// <summary>
    /// The count position is how many count-in frames have already played, so clicks keep their
    /// spacing across buffers. A tempo of 120 is assumed when there is no project.
    /// </summary>
    private void RenderCountIn(Span<float> buffer, int frames)
    {
        int baseOffset = _countInTotal - Volatile.Read(ref _countInLeft);
        double samplesPerBeat = MetronomeMath.SamplesPerBeat(_project?.TempoBpm ?? 120.0, _sampleRate);
        for (int i = 0; i < frames; i++)
        {
            long pos = baseOffset + i;
            if (pos < 0)
            {
                continue;
            }
            if (MetronomeMath.IsClick(pos, samplesPerBeat, out bool accent))
            {
                _countClick.Trigger(_sampleRate, accent);
            }
            float click = _countClick.Next(_sampleRate);
            buffer[i * 2] += click;
            buffer[i * 2 + 1] += click;
        }
    }

    private void MixMonitorAndPreview(Span<float> buffer)
    {
        _preview.Mix(buffer, _sampleRate);
        // The ring is read even while monitoring is off, so it never holds stale input.
        int read = _monitor.Read(Math.Min(buffer.Length, _monitorRead.Length), _monitorRead);
        if (!InputMonitor)
        {
            return;
        }
        for (int i = 0; i < read && i < buffer.Length; i++)
        {
            // Monitored input is added at 0.8 gain on top of the mix.
            buffer[i] += _monitorRead[i] * 0.8f;
        }
    }

    /// <summary>
    /// Each command is taken out under the lock and applied outside it, so Enqueue callers are not
    /// blocked while a command runs.
    /// </summary>
    private void DrainCommands()
    {
        while (true)
        {
            Cmd cmd;
            lock (_cmdLock)
            {
                if (_cmdCount == 0)
                {
                    break;
                }
                cmd = _cmds[_cmdRead & 63];
                _cmdRead++;
                _cmdCount--;
            }
            Apply(cmd);
        }
    }

    private void Apply(Cmd cmd)
    {
        // Five milliseconds, at least 8 frames: 220 frames at 44100 Hz.
        int fadeFrames = Math.Max(8, _sampleRate * 5 / 1000);
        switch (cmd.Kind)
        {
            case CmdPlay:
                _stopAfterFade = false;
                _pauseAfterFade = false;
                Volatile.Write(ref _pausedFlag, 0);
                _clock.Play();
                _env.SetTarget(1f, fadeFrames);
                break;
            case CmdStop:
                _pauseAfterFade = false;
                _stopAfterFade = true;
                // A stop parks at frame 0 unless a seek applied during the fade moves _stopAt.
                _stopAt = 0;
                Volatile.Write(ref _pausedFlag, 0);
                _env.SetTarget(0f, fadeFrames);
                break;
            case CmdPause:
                _stopAfterFade = false;
                _pauseAfterFade = true;
                Volatile.Write(ref _pausedFlag, 1);
                _env.SetTarget(0f, fadeFrames);
                break;
            case CmdSeek:
                _clock.Seek(cmd.A, true);
                // While a stop fade is pending, the seek target becomes where the clock rests
                // after the stop.
                if (_stopAfterFade) _stopAt = _clock.Position;
                _renderer.ResetContinuity();
                // The next buffer crossfades from the last 128 frames sent, so the jump doesn't
                // click.
                _xfade = HistoryFrames;
                // Published right away so readers see the new position before the next buffer
                // finishes.
                Volatile.Write(ref _posSamples, Math.Max(0, cmd.A));
                break;
            case CmdLoop:
                _clock.SetLoop(cmd.A, cmd.B);
                break;
            case CmdArm:
                if (!_clock.IsPlaying)
                {
                    _clock.Play();
                    _env.SetTarget(1f, fadeFrames);
                }
                // Capture starts writing from this point, matching the position returned to the
                // waiting recorder.
                _writing = true;
                _armTcs?.TrySetResult(_clock.Position);
                break;
            case CmdMidi:
                if (!_clock.IsPlaying)
                {
                    _clock.Play();
                    _env.SetTarget(1f, fadeFrames);
                }
                _armTcs?.TrySetResult(_clock.Position);
                break;
        }
    }

    /// <summary>
    /// When all 64 slots are full, the oldest command is dropped to make room for the new one.
    /// </summary>
    private void Enqueue(int kind, long a, long b)
    {
        lock (_cmdLock)
        {
            if (_cmdCount >= _cmds.Length)
            {
                _cmdRead++;
                _cmdCount--;
            }
            _cmds[_cmdWrite & 63] = new Cmd { Kind = kind, A = a, B = b };
            _cmdWrite++;
            _cmdCount++;
        }
    }

    /// <summary>
    /// Keeps the last min(128, frames) frames; a shorter buffer, say 100 frames, fills the first
    /// 200 floats and the rest is zeroed.
    /// </summary>
    private void RememberHistory(ReadOnlySpan<float> buffer, int frames)
    {
        int copy = Math.Min(HistoryFrames, frames);
        int source = (frames - copy) * 2;
        buffer.Slice(source, copy * 2).CopyTo(_history);
        if (copy < HistoryFrames)
        {
            _history.AsSpan(copy * 2).Clear();
        }
    }

    /// <summary>
    /// Read by the capture thread and cleared from several threads; OnCapture rechecks it under
    /// _writeLock before writing.
    /// </summary>
    private volatile bool _writing;
    private int _recordingFlag;
    private int _midiArmed;
    private long _recordedFrames;
    private double _recordStartSeconds;
    private double _outputLatencySec;
    private double _inputLatencySec;
    private TaskCompletionSource<long>? _armTcs;

    /// <summary>
    /// _peakTarget is raised by capture; _peakMeter is the smoothed level reported as InputLevel.
    /// </summary>
    private float _peakTarget, _peakMeter;
    /// <summary>
    /// Runs once per output buffer: the meter moves 35% toward the target and the target decays by
    /// 0.85. From target 1 and meter 0, the meter reads 0.35, then 0.5225.
    /// </summary>
    private void DecayMeter()
    {
        float target = Volatile.Read(ref _peakTarget);
        _peakMeter += (target - _peakMeter) * 0.35f;
        Volatile.Write(ref _peakTarget, target * 0.85f);
    }

    /// <summary>
    /// _closing is set first so stop events raised while devices close don't report a device loss;
    /// a waiting count-in is released with false.
    /// </summary>
    public void Dispose()
    {
        Volatile.Write(ref _closing, 1);
        _writing = false;
        try
        {
            _countInTcs?.TrySetResult(false);
        }
        catch { }
        CloseInput();
        CloseOutput();
        lock (_writeLock)
        {
            try
            {
                _writer?.Dispose();
            }
            catch { }
            _writer = null;
        }
        _host.DisposeAll();
        try { _notify?.Dispose(); } catch { }
        try { _devices?.Dispose(); } catch { }
        _notify = null;
        _devices = null;
    }

    private long SecondsToFrames(double seconds) => (long)Math.Round(Math.Max(0, seconds) * _sampleRate);

    /// <summary>
    /// Requested latency follows the buffer size, at least 3 ms: 1024 frames at 44100 Hz asks for
    /// 23 ms.
    /// </summary>
    private void ReopenOutput()
    {
        Interlocked.Exchange(ref _reconfiguring, 1);
        WasapiPlayer? player = null;
        try
        {
            CloseOutput();

            MMDevice? device = Resolve(_outputId, DataFlow.Render);
            int latency = Math.Max(3, (int)Math.Round(1000.0 * _bufferFrames / _sampleRate));
            var builder = new WasapiPlayerBuilder()
                .WithSharedMode()
                .WithEventSync()
                .WithLatency(latency)
                .WithMmcssThreadPriority("Pro Audio");
            if (device is not null)
            {
                builder.WithDevice(device);
            }

            player = builder.Build();
            // A new callback is built for each open so its wave format carries the current sample
            // rate.
            _callback = new Callback(this, _sampleRate);
            player.PlaybackStopped += OnPlaybackStopped;
            player.Init(new SampleToWaveProvider(_callback));
            player.Play();
            _player = player;
            // Latency is stored in output frames for PositionSeconds and in seconds for recording
            // results.
            _latencySamples = (long)(player.LatencyMilliseconds / 1000.0 * _sampleRate);
            _outputLatencySec = player.LatencyMilliseconds / 1000.0;
            // A working device again allows the next loss to be reported.
            Interlocked.Exchange(ref _lossRaised, 0);
        }
        catch (Exception)
        {
            _player = null;
            // A player built but not started still holds the device.
            if (player is not null) { player.PlaybackStopped -= OnPlaybackStopped; try { player.Dispose(); } catch { } }
        }
        finally
        {
            Interlocked.Exchange(ref _reconfiguring, 0);
        }
    }

    /// <summary>
    /// A missing or stopped player, as after a device loss, is rebuilt with the current settings.
    /// </summary>
    private void EnsureOutput()
    {
        if (_player is null || _player.PlaybackState == PlaybackState.Stopped)
        {
            ReopenOutput();
        }
    }

    /// <summary>
    /// The field is cleared before teardown; each teardown step is guarded separately so one
    /// failure doesn't skip the rest.
    /// </summary>
    private void CloseOutput()
    {
        WasapiPlayer? player = _player;
        _player = null;
        if (player is null)
        {
            return;
        }
        try
        {
            player.PlaybackStopped -= OnPlaybackStopped;
        }
        catch { }
        try
        {
            player.Stop();
        }
        catch { }
        try
        {
            player.Dispose();
        }
        catch { }
    }

    private bool EnsureInput() => OpenInput() is null;

    /// <summary>Opens input capture, returning <c>null</c> on success or a
    /// human-readable reason. Tries forcing float first and falls back to
    /// the device's own format if that is refused.</summary>
    private string? OpenInput()
    {
        // Capture already running is reused as is.
        if (_recorder is not null && _recorder.CaptureState == CaptureState.Capturing)
        {
            return null;
        }
        CloseInput();

        Exception? last = null;
        if (TryOpenInput(forcedFormat: true, out last))
        {
            return null;
        }
        if (TryOpenInput(forcedFormat: false, out last))
        {
            return null;
        }
        // Only the second attempt's error is reported when both fail.
        return last?.Message ?? "No input device is available.";
    }

    private bool TryOpenInput(bool forcedFormat, out Exception? error)
    {
        error = null;
        WasapiRecorder? candidate = null;
        try
        {
            MMDevice? device = Resolve(_inputId, DataFlow.Capture);
            // Buffer length follows the output buffer size, at least 5 ms.
            int latency = Math.Max(5, (int)Math.Round(1000.0 * _bufferFrames / _sampleRate));
            var builder = new WasapiRecorderBuilder()
                .WithSharedMode()
                .WithEventSync()
                .WithBufferLength(latency);
            if (forcedFormat)
            {
                builder.WithFormat(WaveFormat.CreateIeeeFloatWaveFormat(_sampleRate, 2));
            }
            if (device is not null)
            {
                builder.WithDevice(device);
            }

            candidate = builder.Build();
            candidate.DataAvailable += OnCapture;
            candidate.RecordingStopped += OnCaptureStopped;
            candidate.StartRecording();

            _recorder = candidate;
            // The negotiated rate can differ from the output rate; the take file uses it and the
            // monitor path resamples from it.
            _captureRate = Math.Max(1, candidate.WaveFormat.SampleRate);
            _inputLatencySec = candidate.LatencyMilliseconds / 1000.0;
            AppLog.Write($"input open name={candidate.DeviceFriendlyName} rate={candidate.WaveFormat.SampleRate} ch={candidate.WaveFormat.Channels} bits={candidate.WaveFormat.BitsPerSample} float={candidate.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat} forced={forcedFormat}");
            return true;
        }
        catch (Exception e)
        {
            error = e;
            AppLog.Write("input open failed (" + (forcedFormat ? "float" : "device format") + "): " + e.Message);
            // A recorder built but failing to start is unhooked and disposed before the next
            // attempt.
            if (candidate is not null)
            {
                try { candidate.DataAvailable -= OnCapture; } catch { }
                try { candidate.RecordingStopped -= OnCaptureStopped; } catch { }
                try { candidate.Dispose(); } catch { }
            }
            return false;
        }
    }

    /// <summary>
    /// The field is cleared first, then handlers are removed before stopping, so no capture or stop
    /// event from this recorder reaches the engine.
    /// </summary>
    private void CloseInput()
    {
        WasapiRecorder? recorder = _recorder;
        _recorder = null;
        if (recorder is null)
        {
            return;
        }
        try { recorder.DataAvailable -= OnCapture; } catch { }
        try { recorder.RecordingStopped -= OnCaptureStopped; } catch { }
        try { recorder.StopRecording(); } catch { }
        try { recorder.Dispose(); } catch { }
    }

    /// <summary>
    /// Grows when a capture buffer holds more stereo samples than it fits, never below 16384.
    /// </summary>
    private float[] _capFloat = new float[16384];
    private readonly float[] _monitorRead = new float[16384];
    private readonly float[] _resampleBatch = new float[8192];
    private byte[] _writeScratch = new byte[65536];

    /// <summary>
    /// Runs on the capture thread for each buffer the input device delivers.
    /// </summary>
    private void OnCapture(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        WasapiRecorder? rec = _recorder;
        if (rec is null || buffer.Length == 0)
        {
            return;
        }
        WaveFormat wf = rec.WaveFormat;
        int srcChannels = Math.Max(1, wf.Channels);
        // A zero block align is rebuilt from channels and bit depth; a zero result discards the
        // buffer.
        int blockAlign = wf.BlockAlign > 0 ? wf.BlockAlign : srcChannels * (wf.BitsPerSample / 8);
        if (blockAlign <= 0)
        {
            return;
        }
        int sourceFrames = buffer.Length / blockAlign;
        if (sourceFrames <= 0)
        {
            return;
        }

        int stereoSamples = sourceFrames * 2;
        if (_capFloat.Length < stereoSamples)
        {
            _capFloat = new float[Math.Max(stereoSamples, 16384)];
        }

        bool floatFast = wf.Encoding == WaveFormatEncoding.IeeeFloat && wf.BitsPerSample == 32;
        // Returns the number of stereo frames decoded; zero or less discards the buffer.
        int produced = CaptureConvert.DecodeToStereo(buffer, wf.BitsPerSample, srcChannels, floatFast, _capFloat);
        if (produced <= 0)
        {
            return;
        }
        sourceFrames = produced;

        // Level metering from the source-side stereo frames.
        float peak = 0;
        for (int i = 0; i < sourceFrames * 2; i++)
        {
            float v = MathF.Abs(_capFloat[i]);
            if (v > peak)
            {
                peak = v;
            }
        }
        // Capture only raises the target; falling back is done by DecayMeter on the render thread.
        float current = Volatile.Read(ref _peakTarget);
        if (peak > current)
        {
            Volatile.Write(ref _peakTarget, peak);
        }

        // Resample into the output rate for the monitor pipe.
        ResampleToOutput(_capFloat, sourceFrames, wf.SampleRate);

        // The unlocked check skips the lock while not recording; the recheck under the lock covers
        // a take ended in between.
        if (!_writing)
        {
            return;
        }
        lock (_writeLock)
        {
            if (!_writing || _writer is null)
            {
                return;
            }
            _writer.WriteSamples(_capFloat, 0, sourceFrames * 2);
        }

        Interlocked.Add(ref _recordedFrames, sourceFrames);
        // Buckets are fed only with frames that reached the file, so the waveform matches the
        // take.
        PushBuckets(_capFloat, sourceFrames);
    }

    private void ResampleToOutput(float[] stereo, int frames, int srcRate)
    {
        // A single frame has no right-hand neighbour to interpolate with.
        if (frames <= 1)
        {
            return;
        }
        if (srcRate == _sampleRate)
        {
            _monitor.Write(stereo.AsSpan(0, frames * 2));
            // At matching rates the carried cursor no longer applies and is reset.
            _resampleCursor = 0;
            return;
        }

        // Linear interpolation from the capture rate to the output rate. The step is the number of
        // source frames per output frame, for example 48000/44100 ≈ 1.088. The cursor carries
        // across buffers; between a buffer's last frame and the next one's first it runs from -1
        // to 0, with the last frame kept as the left-hand point.
        double step = srcRate / (double)Math.Max(1, _sampleRate);
        double cursor = _resampleCursor;
        int produced = 0;
        int maxFrames = _resampleBatch.Length / 2;
        while (true)
        {
            int idx = (int)Math.Floor(cursor);
            if (idx >= frames - 1)
            {
                break;
            }
            float frac = (float)(cursor - idx);
            float l = idx < 0 ? _resampleLastL : stereo[idx * 2], r = idx < 0 ? _resampleLastR : stereo[idx * 2 + 1];
            _resampleBatch[produced * 2] = l + (stereo[(idx + 1) * 2] - l) * frac;
            _resampleBatch[produced * 2 + 1] = r + (stereo[(idx + 1) * 2 + 1] - r) * frac;
            produced++;
            cursor += step;
            // A full batch goes to the monitor at once, so the rest of the buffer is still read.
            if (produced == maxFrames)
            {
                _monitor.Write(_resampleBatch.AsSpan(0, produced * 2));
                produced = 0;
            }
        }
        // Moves the cursor into the next buffer's frame numbering. Example: with 480 frames, a
        // cursor of 479.6 becomes -0.4, so the next buffer's first output interpolates from the
        // kept last frame toward its frame 0 with a fraction of 0.6.
        _resampleCursor = cursor >= frames - 1 ? cursor - frames : cursor;
        _resampleLastL = stereo[(frames - 1) * 2];
        _resampleLastR = stereo[(frames - 1) * 2 + 1];
        if (produced > 0)
        {
            _monitor.Write(_resampleBatch.AsSpan(0, produced * 2));
        }
    }

    /// <summary>
    /// Each bucket holds the larger absolute value of either channel over 256 frames; a partial
    /// bucket carries over to the next call. At 48000 Hz that is 187.5 buckets per second.
    /// </summary>
    private void PushBuckets(float[] stereo, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            float a = MathF.Max(MathF.Abs(stereo[i * 2]), MathF.Abs(stereo[i * 2 + 1]));
            if (a > _bucketPeak)
            {
                _bucketPeak = a;
            }
            _bucketFill++;
            if (_bucketFill >= 256)
            {
                lock (_peakLock)
                {
                    _peaks.Add(_bucketPeak);
                }
                _bucketPeak = 0;
                _bucketFill = 0;
            }
        }
    }

    /// <summary>
    /// Ignored during reopen and disposal; any other stop of the player is treated as a lost device
    /// and halts transport and writing.
    /// </summary>
    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (Volatile.Read(ref _reconfiguring) != 0 || Volatile.Read(ref _closing) != 0)
        {
            return;
        }

        _clock.Stop();
        Volatile.Write(ref _playingFlag, 0);
        Volatile.Write(ref _pausedFlag, 0);
        _writing = false;
        RaiseLoss("Audio device disconnected. Playback stopped.");
        try { PlaybackStopped?.Invoke(this, e); } catch { }
    }

    private void OnCaptureStopped(object? sender, StoppedEventArgs e)
    {
        if (Volatile.Read(ref _closing) != 0 || Volatile.Read(ref _reconfiguring) != 0)
        {
            return;
        }
        // A stop without an exception is an ordinary stop and is ignored.
        if (e.Exception is null)
        {
            return;
        }
        _writing = false;
        AppLog.Write("input stopped: " + e.Exception.Message);
        RaiseLoss("The input device stopped. " + e.Exception.Message);
    }

    /// <summary>
    /// Only a device leaving the active state matters, and only if it is the open output or input.
    /// </summary>
    private void OnDeviceState(object? sender, DeviceStateChangedEventArgs e)
    {
        if (e.NewState == DeviceState.Active)
        {
            return;
        }
        string? playerId = _player?.DeviceId;
        string? inputId = _recorder?.DeviceId;
        bool affected = (playerId is not null && e.DeviceId == playerId)
                     || (inputId is not null && e.DeviceId == inputId);
        if (!affected)
        {
            return;
        }
        _writing = false;
        _clock.Stop();
        Volatile.Write(ref _playingFlag, 0);
        RaiseLoss("Audio device disconnected. Playback stopped.");
    }

    /// <summary>
    /// Removal is handled as the device becoming not present.
    /// </summary>
    private void OnDeviceRemoved(object? sender, DeviceNotificationEventArgs e)
    {
        OnDeviceState(sender, new DeviceStateChangedEventArgs(e.DeviceId, DeviceState.NotPresent));
    }

    private void RaiseLoss(string message)
    {
        // Only the first loss after an output open raises DeviceLost.
        if (Interlocked.Exchange(ref _lossRaised, 1) == 1)
        {
            return;
        }
        try { DeviceLost?.Invoke(this, message); } catch (Exception) { }
    }

    private void TryListenForDevices()
    {
        try
        {
            _devices = new MMDeviceEnumerator();
            _notify = _devices.CreateNotificationClient(true);
            _notify.DeviceStateChanged += OnDeviceState;
            _notify.DeviceRemoved += OnDeviceRemoved;
        }
        catch (Exception)
        {
            // Device events are best-effort; playback still works without them.
        }
    }

    /// <summary>
    /// Returns the named device if it exists and is active, otherwise the default multimedia
    /// endpoint; if enumeration fails, null is returned and no device is passed to the builder.
    /// </summary>
    private MMDevice? Resolve(string? id, DataFlow flow)
    {
        try
        {
            MMDeviceEnumerator devices = _devices ?? (_devices = new MMDeviceEnumerator());
            if (!string.IsNullOrWhiteSpace(id))
            {
                try
                {
                    MMDevice device = devices.GetDevice(id);
                    if (device.State == DeviceState.Active)
                    {
                        return device;
                    }
                }
                catch { }
            }
            return devices.GetDefaultAudioEndpoint(flow, Role.Multimedia);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the file as interleaved floats, capped at ten seconds of samples. Any failure gives an
    /// empty array with one channel at the output rate.
    /// </summary>
    private (float[] samples, int channels, int sampleRate) LoadPreviewSample(string path)
    {
        try
        {
            using var reader = new AudioFileReader(path);
            int channels = Math.Max(1, reader.WaveFormat.Channels);
            int sampleRate = reader.WaveFormat.SampleRate;
            var list = new List<float>();
            float[] buffer = new float[4096];
            int maxSamples = sampleRate * channels * 10; // cap audition/preview at 10 seconds
            int read;
            while ((read = reader.Read(buffer.AsSpan())) > 0 && list.Count < maxSamples)
            {
                for (int i = 0; i < read && list.Count < maxSamples; i++)
                {
                    list.Add(buffer[i]);
                }
            }
            return (list.ToArray(), channels, sampleRate);
        }
        catch
        {
            return (Array.Empty<float>(), 1, _sampleRate);
        }
    }

    /// <summary>
    /// Turns writing off, closes and deletes the current take file; close errors are ignored.
    /// </summary>
    private async Task DiscardTakeAsync()
    {
        _writing = false;
        Volatile.Write(ref _recordingFlag, 0);
        WaveFileWriter? writer;
        lock (_writeLock)
        {
            writer = _writer;
            _writer = null;
        }
        if (writer is not null)
        {
            try
            {
                await Task.Run(writer.Dispose).ConfigureAwait(false);
            }
            catch { }
        }
        TryDelete(_recordPath);
    }

    private static void TryDelete(string? path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }

    private static RecordResult Fail(string path, string error)
        => new RecordResult { Success = false, Path = path, Error = error };

    /// <summary>
    /// Adapts the engine to the player's sample-provider interface: stereo float at the rate given
    /// when the output was opened, every Read forwarded to ReadCallback.
    /// </summary>
    private sealed class Callback : ISampleProvider
    {
        private readonly AudioEngine _engine;

        public Callback(AudioEngine engine, int sampleRate)
        {
            _engine = engine;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(Span<float> buffer) => _engine.ReadCallback(buffer);
    }

    /// <summary>
    /// A 30 ms sine burst at amplitude 0.2 decaying by exp(-15·progress), 1500 Hz on accented beats
    /// and 1000 Hz otherwise; at 44100 Hz it lasts 1323 frames.
    /// </summary>
    private sealed class CountClick
    {
        private int _left;
        private int _phase;
        private int _length;
        private float _freq = 1000f;

        public void Trigger(int sampleRate, bool accent)
        {
            _length = Math.Max(1, (int)(sampleRate * 0.03));
            _left = _length;
            _phase = 0;
            _freq = accent ? 1500f : 1000f;
        }

        public float Next(int sampleRate)
        {
            if (_left <= 0)
            {
                return 0f;
            }
            double progress = 1.0 - _left / (double)_length;
            float env = (float)(Math.Sin(2 * Math.PI * _freq * _phase / sampleRate) * Math.Exp(-progress * 15.0) * 0.2);
            _phase++;
            _left--;
            return env;
        }
    }

    /// <summary>
    /// Single-producer/single-consumer float FIFO. The WASAPI capture thread
    /// writes, the render callback reads, so no lock sits on either thread
    /// to risk an audible dropout during recording.
    /// </summary>
    private sealed class FloatRing
    {
        private readonly float[] _buffer;
        private int _write;
        private int _read;

        /// <summary>
        /// Capacity is rounded up to a power of two so indices can be masked: 65536 stays, 50000
        /// becomes 65536.
        /// </summary>
        public FloatRing(int capacity)
        {
            int size = 1;
            while (size < capacity)
            {
                size <<= 1;
            }
            _buffer = new float[size];
        }

        /// <summary>
        /// One slot is kept free so a full ring is never confused with an empty one; samples that
        /// don't fit are dropped. Indices run freely and only their difference and masked values
        /// are used.
        /// </summary>
        public void Write(ReadOnlySpan<float> src)
        {
            int write = _write;
            int read = Volatile.Read(ref _read);
            int size = _buffer.Length;
            int free = size - (write - read);
            int count = Math.Min(src.Length, Math.Max(0, free - 1));
            int mask = size - 1;
            for (int i = 0; i < count; i++)
            {
                _buffer[(write + i) & mask] = src[i];
            }
            Volatile.Write(ref _write, write + count);
        }

        /// <summary>
        /// Reads at most what the writer has published, the requested count and the destination
        /// length, and returns how many floats were copied.
        /// </summary>
        public int Read(int count, float[] dest)
        {
            int read = _read;
            int available = Volatile.Read(ref _write);
            int size = _buffer.Length;
            int readCount = Math.Min(count, Math.Min(dest.Length, available - read));
            int mask = size - 1;
            for (int i = 0; i < readCount; i++)
            {
                dest[i] = _buffer[(read + i) & mask];
            }
            Volatile.Write(ref _read, read + readCount);
            return readCount;
        }
    }
}
