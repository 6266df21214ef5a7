using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Diagnostics;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using EVDELOR.Engine;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Text.Json;
using System.Windows.Automation;

namespace EVDELOR;

public partial class MainWindow : Window
{
    /// <summary>Keeps a track's synth patch in step with the synth editor controls.</summary>
    private sealed class SynthPatchEditor
    {
        public SynthPatch patch = null!;
        public ComboBox wave = null!;
        public Slider cutoff = null!;
        public Slider resonance = null!;
        public Slider attack = null!;
        public Slider decay = null!;
        public Slider sustain = null!;
        public Slider release = null!;
        public MainWindow owner = null!;
        public ComboBox preset = null!;

        internal void ApplyControls()
        {
            patch.Wave = wave.SelectedIndex;
            patch.Cutoff = (float)cutoff.Value;
            patch.Resonance = (float)resonance.Value;
            patch.Attack = (float)attack.Value;
            patch.Decay = (float)decay.Value;
            patch.Sustain = (float)sustain.Value;
            patch.Release = (float)release.Value;
            // Every single control change rebuilds the whole audio graph so playback picks up the
            // new patch.
            owner.RebuildAudioGraph();
        }

        internal void OnWaveChanged(object s, SelectionChangedEventArgs e) => ApplyControls();
        internal void OnCutoffChanged(object s, RoutedPropertyChangedEventArgs<double> e) => ApplyControls();
        internal void OnResonanceChanged(object s, RoutedPropertyChangedEventArgs<double> e) => ApplyControls();
        internal void OnAttackChanged(object s, RoutedPropertyChangedEventArgs<double> e) => ApplyControls();
        internal void OnDecayChanged(object s, RoutedPropertyChangedEventArgs<double> e) => ApplyControls();
        internal void OnSustainChanged(object s, RoutedPropertyChangedEventArgs<double> e) => ApplyControls();
        internal void OnReleaseChanged(object s, RoutedPropertyChangedEventArgs<double> e) => ApplyControls();

        internal void OnPresetChanged(object s, SelectionChangedEventArgs e)
        {
            // Falls back to the "Init" preset when the selected item has no string content. The
            // preset is read into its own patch, because setting each control raises its change
            // handler, which writes all the control values back into the patch and rebuilds the
            // audio graph, and the controls not yet set would put the old values back.
            var chosen = new SynthPatch();
            ApplySynthPreset(chosen, (preset.SelectedItem as ComboBoxItem)?.Content as string ?? "Init");
            // Wave is clamped to the four entries of the wave list so an out-of-range stored value
            // cannot break the selection.
            wave.SelectedIndex = Math.Clamp(chosen.Wave, 0, 3);
            cutoff.Value = chosen.Cutoff;
            resonance.Value = chosen.Resonance;
            attack.Value = chosen.Attack;
            decay.Value = chosen.Decay;
            sustain.Value = chosen.Sustain;
            release.Value = chosen.Release;
        }
    }
}

public class PlaylistProject
{
    public string Name { get; set; } = "Untitled Project";
    public double TempoBpm { get; set; } = 128;
    public float MasterVolume { get; set; } = 1;
    public List<PluginState> MasterPlugins { get; set; } = new();
    public List<PlaylistTrack> Tracks { get; set; } = new();
    public List<PlaylistClip> Clips { get; set; } = new();
    public List<LibraryFolder> LibraryFolders { get; set; } = new();
    public List<string> Favorites { get; set; } = new();
}
public class LibraryFolder
{
    public string Name { get; set; } = "Folder";
    public string Path { get; set; } = "";
    public List<LibraryFile> Files { get; set; } = new();
    public List<LibraryFolder> SubFolders { get; set; } = new();
}
public class LibraryFile
{
    public string Name { get; set; } = "File";
    public string FilePath { get; set; } = "";
}

public class PlaylistTrack
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "Track";
    public string Color { get; set; } = "#7C3AED";
    public float Volume { get; set; } = 1;
    public float Pan { get; set; } = 0;
    public bool IsMuted { get; set; }
    public bool IsSolo { get; set; }
    public bool IsMidi { get; set; }
    public string? SamplerPath { get; set; }
    public List<PluginState> Plugins { get; set; } = new();
    public bool ShowAutomation { get; set; }
    public List<TrackDrum> DrumKit { get; set; } = new();
    public List<AutomationPoint> VolumeAutomation { get; set; } = new();
    public List<AutomationPoint> PanAutomation { get; set; } = new();
    public List<ParameterLane> ParameterLanes { get; set; } = new();
    public string AutomationLane { get; set; } = "volume";
    public string Instrument { get; set; } = "";
    public SynthPatch Patch { get; set; } = new();
}
public class SynthPatch { public int Wave { get; set; } public float Cutoff { get; set; } = .8f; public float Resonance { get; set; } = .15f; public float Attack { get; set; } = .01f; public float Decay { get; set; } = .2f; public float Sustain { get; set; } = .75f; public float Release { get; set; } = .25f; }
public class ParameterLane { public string PluginTypeName { get; set; } = ""; public string ParameterName { get; set; } = ""; public int VstParameterId { get; set; } = -1; public string Key { get; set; } = ""; public List<AutomationPoint> Points { get; set; } = new(); }
public class TrackDrum { public string SamplePath { get; set; } = ""; public int Pitch { get; set; } }
public class AutomationPoint { public double Bar { get; set; } public float Value { get; set; } }

public class PlaylistClip
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string TrackId { get; set; } = "";
    public string Name { get; set; } = "Clip";
    public string? SourcePath { get; set; }
    public double SourceOffsetSeconds { get; set; }
    public double FadeInSeconds { get; set; }
    public double FadeOutSeconds { get; set; }
    public bool IsMidi { get; set; }
    public double StartBar { get; set; } = 1;
    public double LengthBars { get; set; } = 4;
    public List<MidiNote> MidiNotes { get; set; } = new();
    public double OriginalBpm { get; set; } = 0;
    /// <summary>
    /// When set, the clip is stretched from OriginalBpm to the project tempo.
    /// </summary>
    public bool Warp { get; set; } = false;      // follow the project tempo
    public bool IsReversed { get; set; } = false; // playback direction
}
public class MidiNote
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public int Pitch { get; set; } = 60;
    /// <summary>
    /// Positions are in bars and 1-based, matching StartBar on clips.
    /// </summary>
    public double StartBar { get; set; } = 1; // bar-based timing (grid = bars)
    public double LengthBars { get; set; } = 1;
    public int Velocity { get; set; } = 100;
}

/// <summary>Standard .mid reader: tempo meta event -> project BPM, note-on with velocity -> bar-grid notes.</summary>
public static class MidiImport
{
    public sealed class Part
    {
        public string Name { get; init; } = "MIDI";
        public int Channel { get; init; }
        public double Tempo { get; init; } = 120;
        public List<MidiNote> Notes { get; init; } = new();
    }
    public static List<Part> Read(string filePath)
    {
        var midi = new NAudio.Midi.MidiFile(filePath, false);
        // Guards the tick-to-bar division against a zero ticks-per-quarter header.
        var ticksPerQuarter = Math.Max(1, midi.DeltaTicksPerQuarterNote);
        double tempo = 120;
        foreach (var track in midi.Events)
        {
            foreach (var ev in track)
                if (ev is NAudio.Midi.TempoEvent te)
                { tempo = Math.Round(60000000.0 / te.MicrosecondsPerQuarterNote, 2); break; }
            // Stops at the first track that yields a tempo other than 120; a file whose first
            // tempo event is exactly 120 keeps scanning later tracks.
            if (tempo != 120) break;
        }
        var parts = new List<Part>();
        var trackNumber = 0;
        foreach (var track in midi.Events)
        {
            trackNumber++;
            var name = $"Track {trackNumber}";
            var notesByChannel = new Dictionary<int, List<MidiNote>>();
            foreach (var ev in track)
            {
                if (ev is NAudio.Midi.TextEvent text && text.MetaEventType == NAudio.Midi.MetaEventType.SequenceTrackName && !string.IsNullOrWhiteSpace(text.Text))
                    name = text.Text.Trim();
                // Note-on with velocity 0 acts as a note-off, and notes without a paired off event
                // are dropped.
                if (ev is NAudio.Midi.NoteOnEvent on && on.Velocity > 0 && on.OffEvent != null)
                {
                    // A note whose off event shares its on tick still gets a length of one tick,
                    // so LengthBars is never zero.
                    var endTick = Math.Max(on.AbsoluteTime + 1, on.OffEvent.AbsoluteTime);
                    // Bars are computed assuming 4 quarters per bar regardless of any time
                    // signature in the file.
                    var (startBar, lengthBars) = MidiTiming.BarsFromTicks(on.AbsoluteTime, endTick, ticksPerQuarter, 4);
                    if (!notesByChannel.TryGetValue(on.Channel, out var notes))
                        notesByChannel[on.Channel] = notes = new();
                    notes.Add(new MidiNote
                    {
                        Pitch = on.NoteNumber,
                        Velocity = Math.Clamp(on.Velocity, 1, 127),
                        StartBar = startBar,
                        LengthBars = lengthBars
                    });
                }
            }
            // One part per channel, in channel order; the channel suffix appears only when the
            // track used more than one channel, shown 1-based.
            foreach (var (channel, notes) in notesByChannel.OrderBy(p => p.Key))
            {
                if (notes.Count == 0) continue;
                parts.Add(new Part
                {
                    Name = notesByChannel.Count > 1 ? $"{name} ch {channel}" : name,
                    Channel = channel,
                    Tempo = tempo,
                    Notes = notes
                });
            }
        }
        return parts;
    }
}

/// <summary>
/// The tempo a file states itself, or 0 when it states none: a MIDI file's tempo, or for audio a
/// tempo written in the file name, such as "Loop_128bpm.wav" or "Pad 90 BPM.mp3".
/// </summary>
public static class FileTempo
{
    public static double Read(string path)
    {
        if (path.EndsWith(".mid", StringComparison.OrdinalIgnoreCase))
        {
            // The first part's tempo, as LoadMidiNotesFromFile takes it; a file that can't be read
            // or holds no notes states none.
            try
            {
                var parts = MidiImport.Read(path);
                return parts.Count > 0 ? parts[0].Tempo : 0;
            }
            catch { return 0; }
        }
        // Two or three digits, optionally with decimals, then "bpm" in any case, with an optional
        // space, underscore or hyphen between; digits just before the number make it no match.
        var match = System.Text.RegularExpressions.Regex.Match(
            Path.GetFileNameWithoutExtension(path), @"(?<![\d.])(\d{2,3}(?:\.\d+)?)[\s_-]*bpm",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success
            ? double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
            : 0;
    }
}

/// <summary>One MIDI channel-voice message queued for the UI thread.</summary>
public readonly struct MidiMessage { public int Note { get; init; } public int Velocity { get; init; } public bool On { get; init; } }

/// <summary>
/// Real-time MIDI input for keyboards, controllers, and external sequencers.
/// Incoming notes are queued in a 256-slot ring; when the reader falls behind,
/// the oldest unread events are dropped.
/// </summary>
public sealed class MidiInputService : IDisposable
{
    private readonly MidiMessage[] _ring = new MidiMessage[256];
    private int _write;
    private int _read;
    private NAudio.Midi.MidiIn? _input;
    private string _openName = "";
    public bool IsOpen => _input != null;

    /// <summary>Switch input device ("" / unknown -> closed). Same name = keep open.</summary>
    public void Open(string productName)
    {
        var name = productName ?? "";
        // Reopening the same device is skipped while it is still open; an empty name that is
        // already current needs no work either.
        if (string.Equals(_openName, name, StringComparison.Ordinal) && (string.IsNullOrEmpty(name) || _input != null)) return;
        Close();
        // The name is recorded before the device lookup, so a repeated call for a device that
        // failed to open tries again because _input is still null.
        _openName = name;
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            var index = -1;
            for (var i = 0; i < NAudio.Midi.MidiIn.NumberOfDevices; i++)
                if (NAudio.Midi.MidiIn.DeviceInfo(i).ProductName == name) { index = i; break; }
            // An unknown product name leaves the service closed without raising an error.
            if (index < 0) return;
            _input = new NAudio.Midi.MidiIn(index);
            _input.MessageReceived += OnMessage;
            _input.Start();
        }
        catch { _input = null; }
    }

    /// <summary>Drain pending note events (UI thread only). Returns count written.</summary>
    public int Drain(Span<MidiMessage> dest)
    {
        // Read the write counter once so this drain stops at a fixed point even while new messages
        // keep arriving.
        var w = Volatile.Read(ref _write);
        // If the writer has lapped the reader by more than 256 events, skip ahead so only the
        // newest 256 are read; older slots have already been overwritten.
        if (w - _read > _ring.Length) _read = w - _ring.Length;
        var n = 0;
        // The ring length is 256, so masking with 255 maps the ever-growing counters to a slot;
        // the counters themselves are never wrapped.
        // OnMessage reserves a slot and stores its message under this lock, so a slot counted in
        // w holds its message once the lock is taken.
        lock (_ring)
            while (_read < w && n < dest.Length) { dest[n++] = _ring[_read & 255]; _read++; }
        return n;
    }

    private void OnMessage(object? sender, NAudio.Midi.MidiInMessageEventArgs e)
    {
        int note, vel; bool on;
        // A note-on with velocity 0 is reported as a note-off; NAudio hands it over as a plain
        // NoteEvent that keeps the note-on code.
        if (e.MidiEvent is NAudio.Midi.NoteOnEvent noteOn) { note = noteOn.NoteNumber; vel = noteOn.Velocity; on = noteOn.Velocity > 0; }
        else if (e.MidiEvent is NAudio.Midi.NoteEvent noteOff && ((int)noteOff.CommandCode == 0x80 || (int)noteOff.CommandCode == 0x90)) { note = noteOff.NoteNumber; vel = 0; on = false; }
        else return;
        // Interlocked.Increment reserves a unique slot per message even if callbacks overlap;
        // subtracting 1 gives the slot index before the increment, so the first message lands in
        // slot 0.
        lock (_ring)
        {
            var slot = Interlocked.Increment(ref _write) - 1;
            _ring[slot & 255] = new MidiMessage { Note = note, Velocity = vel, On = on };
        }
    }

    public void Close()
    {
        var old = _input;
        // Clears the field before stopping so IsOpen reports closed at once, and a second Close
        // call returns early.
        _input = null;
        if (old == null) return;
        // Stop and Dispose failures are swallowed so closing always completes.
        try { old.Stop(); } catch { }
        try { old.Dispose(); } catch { }
    }
    public void Dispose() => Close();
}
