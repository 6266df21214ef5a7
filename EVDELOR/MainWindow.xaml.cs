/*
 * Handles live MIDI performance, MIDI recording, autosave and recovery, channel meters and
 * automation lanes for the main window. Notes from the typing keyboard or a MIDI input are
 * previewed on a track. While a take is open, each note is also stamped into a MidiTake at the
 * performance cursor, and PublishMidiTake copies the take onto a recording clip that grows as
 * notes arrive. StartMidiRecordingAsync must arm the engine, with an optional count-in, before the
 * take and clip exist. StopMidiRecording closes held notes, quantizes if asked, and finalises the
 * clip. Automation lanes are chosen by each track's AutomationLane string: "pan", a "param:" key,
 * or the volume lane otherwise.
 */
using Microsoft.Win32;
using NAudio.Midi;
using OwnVST3Host;
using EVDELOR.Engine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DrawPath = System.Windows.Shapes.Path;
using DrawPoint = System.Windows.Point;
using Line = System.Windows.Shapes.Line;

namespace EVDELOR;

public partial class MainWindow : Window
{
    /// <summary>
    /// Clip receiving the current take; set only between a successful arm and StopMidiRecording,
    /// and PerformanceTrack prefers its track while set.
    /// </summary>
    private PlaylistClip? _midiRecordingClip;
    /// <summary>
    /// Open take; while null, performance input is previewed but never stamped.
    /// </summary>
    private MidiTake? _take;
    /// <summary>
    /// Set before the engine is awaited, so a stop during the count-in clears it and
    /// StartMidiRecordingAsync abandons the recording.
    /// </summary>
    private bool _isMidiRecording;
    /// <summary>
    /// When on, each captured bar position and the stop point are snapped to SnapStep, and the
    /// whole take is quantized at stop.
    /// </summary>
    private bool _quantizeMidi;
    private bool _typingKeyboard;
    private DispatcherTimer? _autosaveTimer;
    private StepSequencerWindow? _activeStepSequencer;
    private bool _isMasterPluginEditor;
    // ---------------------------------------------------------------------------------------
    // DAW STATE AND CONFIGURATION
    // ---------------------------------------------------------------------------------------
    private const double HeaderWidth = 160;
    private const double TrackHeight = 80;
    private const double DefaultBarWidth = 40;
    private const double MinZoom = 0.25;
    private const double MaxZoom = 8.0;

    // Left-panel layout
    private const double LeftPanelExpandedWidth = 260;
    private const double PanelCollapsedWidth = 36;
    private bool _leftPanelCollapsed;

    // Undo/redo history size
    private const int MaxUndo = 50;

    // Loop-handling state fields for the timeline
    private double _loopStartBar;
    private double _loopEndBar;
    private bool _isDraggingLoop;
    private double _loopDragStartBar;
    private bool _isDraggingLoopStart;
    private bool _isDraggingLoopEnd;

    // Clip-dragging state fields
    private Border? activeClipBorder = null;
    private string? activeClipId = null;
    private Point dragStartPoint;
    private double initialClipStartBar;
    private int initialTrackIndex;
    private bool isDraggingClip = false;
    private bool isResizingClip = false;

    // Automation-point editor state
    private AutomationPoint? _activeAutomationPoint;
    private PlaylistTrack? _activeAutomationTrack;
    private bool _isDraggingAutomation;
    private Point _marqueeStart;
    private Rectangle? _marqueeRect;
    private bool _isMarqueeActive;
    private bool isDraggingFadeIn = false;
    private bool isDraggingFadeOut = false;
    private double initialFadeIn;
    private double initialFadeOut;
    private Point fadeDragStart;
    private Border? activeFadeClipBorder = null;
    private bool isDraggingPlayhead;
    private bool wasPlayingBeforeDrag;
    private bool isMetronomeOn;

    // Transport state flags
    private bool _wasPlaying;
    private string? selectedTrackId = null;
    private string? selectedMidiClipId;
    private bool _isDraggingTrackHeader;
    private bool _showPluginEditor = false;
    private bool _isPencilMode = false;

    // Audio-recording state
    private string? _lastUsedAudioSourcePath;
    private string? _projectFilePath;

    private bool _recordHot;
    private bool _pauseHot;

    private DispatcherTimer? _toastTimer;

    private PlaylistClip? _recordingClip;
    private string? _recordingFilePath;
    private string? _armedAudioTrackId;
    internal const string AppVersion = "1.1.0";
    /// <summary>
    /// Autosave writes only while this is set; recovery sets it so the recovered project counts as
    /// unsaved.
    /// </summary>
    private bool _dirty;

    #region "UI Initialization and Window Management"

    /// <summary>
    /// Unicode charset binds the wide-character export, and SetLastError keeps the Win32 error code
    /// readable after a failed lookup.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint FindWindow(string lpClassName, string? lpWindowName);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
    #endregion

    #region "Meters"
    /// <summary>
    /// A frozen brush is immutable, so WPF can share it across threads and skip change tracking.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private void UpdateChannelMeters()
    {
        foreach (var (trackId, meter) in _channelMeters)
        {
            if (!audioEngine.TryReadMeter(trackId, out float peak, out float rms, out bool clip)) continue;

            // Peak is clamped to 0..1.2 and scaled so 1.2 fills the meter, leaving headroom above
            // full scale: with Max 120, a peak of 0.6 gives 0.6 / 1.2 * 120 = 60. The floor of 1
            // keeps an empty bar visible.
            meter.Peak.Height = Math.Max(1, Math.Clamp(peak, 0f, 1.2f) / 1.2 * meter.Max);
            // RMS uses 0..1 over the full height, unlike peak.
            meter.Rms.Height = Math.Max(1, Math.Clamp(rms, 0f, 1f) * meter.Max);
            // The fill is assigned only when the clip state flips, so the brush isn't re-set every
            // refresh.
            if (meter.ClipLit != clip)
            {
                meter.ClipLit = clip;
                meter.Clip.Fill = clip ? MeterClipOn : MeterClipOff;
            }
        }
    }
    #endregion

    #region "Performance and MIDI"

    private void PreviewTrackNote(PlaylistTrack track, int pitch)
    {
        // A "synth" track plays its Patch; any other instrument value goes through the sampler
        // path with the project.
        if (track.Instrument == "synth")
        {
            audioEngine.PreviewPatch(pitch, track.Patch);
            return;
        }
        audioEngine.PreviewNote(project, pitch, track.SamplerPath);
    }

    /// <summary>The track the typing keyboard or a MIDI keyboard currently addresses: the
    /// recording track, else the selected one, else any MIDI track.</summary>
    private PlaylistTrack? PerformanceTrack()
    {
        if (_midiRecordingClip != null)
            return project.Tracks.FirstOrDefault(t => t.Id == _midiRecordingClip.TrackId);
        // The selected track counts only if it is MIDI; otherwise the first MIDI track in list
        // order is used, and null when there is none.
        var selected = project.Tracks.FirstOrDefault(t => t.Id == selectedTrackId && t.IsMidi);
        return selected ?? project.Tracks.FirstOrDefault(t => t.IsMidi);
    }

    /// <summary>The typing keyboard's entry point.</summary>
    private void NoteFromPerformance(int pitch, bool on)
    {
        var track = PerformanceTrack();
        if (track == null) return;

        // Preview happens whether or not a take is open, so playing without recording is still
        // audible.
        if (on) PreviewTrackNote(track, pitch);
        else audioEngine.ReleasePreview(pitch);

        if (_take == null) return;
        double bar = PerformanceBar();
        if (on) _take.NoteOn(pitch, _typingVelocity, bar);
        else _take.NoteOff(pitch, bar);
        PublishMidiTake();
    }

    /// <summary>
    /// Previews keyboard notes so they're audible while recording, and stamps them into the
    /// take when one is open.
    /// </summary>
    private void DrainMidiInput()
    {
        // Drain fills _midiScratch and returns how many entries are valid; only the first n are
        // read.
        int n = _midiIn.Drain(_midiScratch);
        if (n == 0) return;

        // The preview target here is the selected MIDI track, else the first MIDI track,
        // independent of the recording clip.
        var track = project.Tracks.FirstOrDefault(t => t.Id == selectedTrackId && t.IsMidi)
                    ?? project.Tracks.FirstOrDefault(t => t.IsMidi);
        bool changed = false;

        for (int i = 0; i < n; i++)
        {
            var m = _midiScratch[i];
            if (track != null)
            {
                if (m.On) PreviewTrackNote(track, m.Note);
                else audioEngine.ReleasePreview(m.Note);
            }

            if (_take != null)
                changed |= CaptureMidi(m);
        }

        if (!changed) return;
        // Redraws are throttled to one per 40 ms. _lastMidiUi is shared with PublishMidiTake, so a
        // redraw just done there is not repeated here.
        if ((DateTime.UtcNow - _lastMidiUi).TotalMilliseconds < 40) return;
        _lastMidiUi = DateTime.UtcNow;
        DrawTimeline();
        if (PianoRollPanel.CurrentClip == _midiRecordingClip)
            PianoRollPanel.RefreshFromModel();
    }

    /// <summary>Timeline bar of the MIDI performance cursor, quantized if that's switched on.</summary>
    private double PerformanceBar()
    {
        var clip = _midiRecordingClip;
        if (clip == null) return 0;

        // 240 / BPM is seconds per four-beat bar: 120 BPM gives 2 s. Math.Max guards against a
        // zero or negative tempo.
        double secondsPerBar = 240.0 / Math.Max(1, project.TempoBpm);
        // Position relative to the clip's start, whose StartBar is 1-based. At 10 s and 120 BPM
        // that is 5 bars; with StartBar 3, the result is 5 - 2 = 3 bars into the clip.
        double bar = audioEngine.PositionSeconds / secondsPerBar - (clip.StartBar - 1);
        // Time before the clip start, such as a count-in, clamps to the clip's first position.
        if (bar < 0) bar = 0;
        if (!_quantizeMidi) return bar;
        return MidiTake.Snap(bar, SnapStep);
    }

    /// <summary>
    /// Stamps one event into the take.
    /// </summary>
    private bool CaptureMidi(MidiMessage message)
    {
        if (_take == null) return false;
        double bar = PerformanceBar();
        // A note-on counts as a change without calling NoteOff. For a note-off, NoteOff reports
        // whether an open note was actually closed.
        bool closed = message.On || _take.NoteOff(message.Note, bar);
        // A non-positive incoming velocity is replaced by the typing keyboard's velocity.
        if (message.On) _take.NoteOn(message.Note, message.Velocity <= 0 ? _typingVelocity : message.Velocity, bar);
        // A note-off with no matching open note changed nothing, so the clip is not republished.
        if (!closed && !message.On) return false;
        PublishMidiTake();
        return true;
    }

    /// <summary>Copies the take onto the recording clip, which grows as the take does.</summary>
    private void PublishMidiTake()
    {
        var clip = _midiRecordingClip;
        if (clip == null || _take == null) return;

        // The clip's list is rebuilt from the take each call, with fresh MidiNote copies, so clip
        // and take never share note objects.
        clip.MidiNotes ??= new List<MidiNote>();
        clip.MidiNotes.Clear();
        // Length starts at one bar and grows to the furthest note end: a note at 2.5 lasting 0.75
        // makes it 3.25.
        double length = 1.0;
        foreach (var n in _take.Notes)
        {
            clip.MidiNotes.Add(new MidiNote { Pitch = n.Pitch, Velocity = n.Velocity, StartBar = n.StartBar, LengthBars = n.LengthBars });
            if (n.StartBar + n.LengthBars > length) length = n.StartBar + n.LengthBars;
        }
        clip.LengthBars = Math.Max(0.0625, length);

        if ((DateTime.UtcNow - _lastMidiUi).TotalMilliseconds < 40) return;
        _lastMidiUi = DateTime.UtcNow;
        DrawTimeline();
        // Matched by reference or by Id, so the piano roll refreshes however it is holding the
        // clip.
        if (PianoRollPanel.CurrentClip == clip || PianoRollPanel.CurrentClipId == clip.Id)
            PianoRollPanel.RefreshFromModel();
    }

    private async Task StartMidiRecordingAsync(PlaylistTrack track)
    {
        _isMidiRecording = true;
        // Count-in applies only when enabled and the transport is stopped.
        bool countIn = audioEngine.CountInEnabled && !audioEngine.IsPlaying;
        var result = await audioEngine.ArmMidiRecordingAsync(project, countIn);
        // If StopMidiRecording ran during the await it cleared the flag, so the armed start is
        // discarded.
        if (!_isMidiRecording || !result.Success) // stopped (or failed) during the count-in
        {
            _isMidiRecording = false;
            AppLog.Write($"midi record failed: {result.Error ?? "cancelled"}");
            // Only a genuine failure is reported; a cancellation is just logged.
            if (!result.Success && !result.Cancelled)
                MessageBox.Show(result.Error ?? "Couldn't start MIDI recording.", "Recording",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Undo is captured before the clip is added, so undoing removes the recording.
        PushUndo();
        double secondsPerBar = 240.0 / Math.Max(1, project.TempoBpm);
        _openMidiNotes.Clear();
        _take = new MidiTake();
        _midiRecordingClip = new PlaylistClip
        {
            TrackId = track.Id,
            Name = "MIDI Recording...",
            IsMidi = true,
            StartBar = result.StartSeconds / secondsPerBar + 1,
            LengthBars = 1.0,
            MidiNotes = new List<MidiNote>()
        };
        project.Clips.Add(_midiRecordingClip);
        selectedTrackId = track.Id;
        selectedMidiClipId = _midiRecordingClip.Id;
        activeClipId = _midiRecordingClip.Id;
        // The new clip becomes the only selection, as well as the selected MIDI clip and active
        // clip.
        selectedClipIds.Clear();
        selectedClipIds.Add(_midiRecordingClip.Id);
        AppLog.Write($"midi record start track={track.Name} bar={_midiRecordingClip.StartBar:F3} countIn={countIn}");
        DrawTimeline();
        UpdateBottomPanel();
        RebuildAudioGraph();
    }

    private void StopMidiRecording()
    {
        // Clearing the flag first lets a pending StartMidiRecordingAsync see the stop when its
        // await returns.
        _isMidiRecording = false;
        if (audioEngine.IsMidiArmed || audioEngine.IsCountIn)
            audioEngine.DisarmMidiRecording();

        double secondsPerBar = 240.0 / Math.Max(1, project.TempoBpm);
        // Same clip-relative bar calculation as PerformanceBar, used as the release point for held
        // notes.
        double end = _midiRecordingClip == null
            ? 0
            : audioEngine.PositionSeconds / secondsPerBar - (_midiRecordingClip.StartBar - 1);
        if (end < 0) end = 0;
        if (_quantizeMidi) end = MidiTake.Snap(end, SnapStep);
        // Notes still held at stop are ended at the stop point; the count is only logged.
        int closed = _take?.CloseHeld(end) ?? 0;
        // Quantizing after closing held notes means those are snapped too.
        if (_quantizeMidi) _take?.Quantize(SnapStep);
        PublishMidiTake();
        // Falls back to the clip's notes, then zero, when no take was open.
        int n = _take?.Count ?? _midiRecordingClip?.MidiNotes.Count ?? 0;
        AppLog.Write($"midi record stop notes={n} heldClosed={closed}");

        _openMidiNotes.Clear();
        _take = null;
        if (_midiRecordingClip != null)
        {
            _midiRecordingClip.Name = "MIDI Recording";
            selectedMidiClipId = _midiRecordingClip.Id; // keep the just-recorded clip selected
            _midiRecordingClip = null;
        }
        DrawTimeline();
        UpdateBottomPanel();
        RebuildAudioGraph();
    }
    #endregion

    #region "Project Protection and Autosave"

    private void StartAutosave()
    {
        // Calling again is harmless; only one timer is ever created.
        if (_autosaveTimer != null) return;
        ProjectStore.EnsureFolders();
        // A DispatcherTimer ticks on the UI thread, so the save reads the project on the same
        // thread that edits it.
        _autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
        _autosaveTimer.Tick += (_, _) => WriteAutosave();
        _autosaveTimer.Start();
    }

    private void WriteAutosave()
    {
        // An unchanged project is not rewritten.
        if (!_dirty) return;
        try
        {
            ProjectStore.EnsureFolders();
            // Media is written against the autosave folder, the same folder ResolveMedia uses when
            // the file is recovered.
            File.WriteAllText(ProjectStore.AutosaveFile, ProjectStore.SerializeForDisk(project, ProjectStore.AutosaveFolder));
        }
        catch { }
    }

    private void OfferRecovery()
    {
        try
        {
            if (!File.Exists(ProjectStore.AutosaveFile)) return;
            if (MessageBox.Show("EVDELOR found an autosave from a previous session. Open it?", "Recover project",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Deserialized with default options into the project model.
            var recovered = JsonSerializer.Deserialize<PlaylistProject>(File.ReadAllText(ProjectStore.AutosaveFile));
            // A file without a track list is ignored.
            if (recovered?.Tracks == null) return;
            ProjectStore.ResolveMedia(recovered, ProjectStore.AutosaveFolder);
            project = recovered;
            // JSON may leave these collections null; filling them lets the rest of the window use
            // them without null checks.
            foreach (var t in project.Tracks)
            {
                t.Plugins ??= new();
                t.VolumeAutomation ??= new();
                t.PanAutomation ??= new();
                t.ParameterLanes ??= new();
                t.Patch ??= new();
            }
            // No file path, so a later save asks for a location instead of writing over a project
            // file.
            _projectFilePath = null;
            _dirty = true;
            selectedTrackId = project.Tracks.FirstOrDefault()?.Id;
            BpmTextBox.Text = project.TempoBpm.ToString("0.0");
            LoadGlobalLibrary();
            RefreshLibraryUI();
            DrawTimeline(); DrawMixer(); UpdateBottomPanel(); RebuildAudioGraph();
        }
        catch (Exception ex) { MessageBox.Show("Recovery error: " + ex.Message); }
    }
    #endregion
    #region "Automation"

    /// <summary>The list a track's current lane edits. A parameter lane goes into a key/value
    /// bag, a built-in lane into its own list.</summary>
    private List<AutomationPoint> LanePoints(PlaylistTrack track)
    {
        // All three collections are created on first use, so callers always get a list.
        track.VolumeAutomation ??= new();
        track.PanAutomation ??= new();
        track.ParameterLanes ??= new();

        if (track.AutomationLane == "pan")
            return track.PanAutomation;

        if (!string.IsNullOrEmpty(track.AutomationLane) && track.AutomationLane.StartsWith("param:", StringComparison.Ordinal))
        {
            // The lane is created on demand, so merely viewing a parameter lane adds an empty
            // ParameterLane to the track.
            var lane = track.ParameterLanes.FirstOrDefault(l => l.Key == track.AutomationLane);
            if (lane == null)
            {
                lane = new ParameterLane { Key = track.AutomationLane };
                track.ParameterLanes.Add(lane);
            }
            return lane.Points ??= new();
        }
        // Any other key, including null or empty, edits volume.
        return track.VolumeAutomation;
    }

    /// <summary>The displayable span of a lane.</summary>
    private static LaneSpan LaneRange(PlaylistTrack track)
    {
        // Pan spans -1..1, parameter lanes 0..1, and volume 0..1.5.
        if (track.AutomationLane == "pan") return new LaneSpan(-1, 1);
        if (!string.IsNullOrEmpty(track.AutomationLane) && track.AutomationLane.StartsWith("param:", StringComparison.Ordinal))
            return new LaneSpan(0, 1);
        return new LaneSpan(0, 1.5f);
    }

    /// <summary>0 = bottom of the lane, 1 = top, whatever the lane's real range is.</summary>
    private static double NormalizeLane(float value, LaneSpan range)
    {
        float span = range.Max - range.Min;
        // Example: pan 0 maps to 0.5, and volume 0.75 maps to 0.75 / 1.5 = 0.5. A near-zero span
        // gives 0 rather than dividing.
        return span <= 1e-6f ? 0 : Math.Clamp((value - range.Min) / span, 0f, 1f);
    }

    /// <summary>The track whose lanes hold the given point.</summary>
    private PlaylistTrack? TrackOwningPoint(AutomationPoint point)
        => project.Tracks.FirstOrDefault(t => (t.VolumeAutomation?.Contains(point) ?? false)
            || (t.PanAutomation?.Contains(point) ?? false)
            || (t.ParameterLanes?.Any(l => l.Points?.Contains(point) ?? false) ?? false));

    /// <summary>
    /// The point is removed from every lane of the track, so the caller need not know which lane
    /// holds it.
    /// </summary>
    private static void RemoveAutomationPoint(PlaylistTrack track, AutomationPoint point)
    {
        track.VolumeAutomation?.Remove(point);
        track.PanAutomation?.Remove(point);
        if (track.ParameterLanes != null)
            foreach (var lane in track.ParameterLanes) lane.Points?.Remove(point);
    }

    /// <summary>One entry per automatable control of each plugin on this track.</summary>
    private void AddPluginAutomationItems(ContextMenu menu, PlaylistTrack track)
    {
        foreach (var state in track.Plugins)
        {
            // VST3 parameters are fetched from the engine asynchronously, so these plugins get one
            // entry that opens a picker instead of one entry per parameter.
            if (state.IsVst3)
            {
                var item = new MenuItem { Header = $"Automate {state.TypeName}..." };
                var captured = state;
                // The task is discarded; PickVstParameterAsync reports its own errors in a message
                // box.
                item.Click += (_, _) => _ = PickVstParameterAsync(track, captured);
                menu.Items.Add(item);
                continue;
            }

            // Other plugins are instantiated at the engine's sample rate with two channels to list
            // their parameters; those that fail to load are skipped.
            var instance = PluginLoader.GetOrCreate(state, audioEngine.SampleRate, 2);
            if (instance == null) continue;
            foreach (var parameter in instance.Parameters)
            {
                string typeName = state.TypeName;
                string parameterName = parameter.Name;
                var item = new MenuItem { Header = $"Automate {parameterName}" };
                // Native parameters pass -1 as the VST id.
                item.Click += (_, _) => SelectParameterLane(track, typeName, parameterName, -1);
                menu.Items.Add(item);
            }
        }
    }

    private async Task PickVstParameterAsync(PlaylistTrack track, PluginState state)
    {
        try
        {
            var parameters = await audioEngine.GetVstParametersAsync(state);
            if (parameters.Count == 0)
            {
                MessageBox.Show("This plugin has no parameters yet.", "Automation", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new Window
            {
                Title = "Automate parameter",
                Width = 320,
                Height = 360,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = (System.Windows.Media.Brush)Application.Current.Resources["WindowBackground"],
            };
            var list = new ListBox { Margin = new Thickness(12) };
            foreach (var (name, id) in parameters)
                list.Items.Add(new ListBoxItem { Content = name, Tag = (name, id) });

            var use = new Button { Content = "Use", Margin = new Thickness(12), Padding = new Thickness(8, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Right };
            // Setting DialogResult closes the modal dialog with a true result.
            use.Click += (_, _) => dialog.DialogResult = true;
            var layout = new DockPanel();
            DockPanel.SetDock(use, Dock.Bottom);
            layout.Children.Add(use);
            layout.Children.Add(list);
            dialog.Content = layout;
            // Closing without Use, or with nothing selected, leaves automation unchanged. The Tag
            // holds the (name, id) tuple.
            if (dialog.ShowDialog() != true || list.SelectedItem is not ListBoxItem { Tag: (string chosenName, int chosenId) }) return;

            SelectParameterLane(track, state.TypeName, chosenName, chosenId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Automation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Switches the editor to a parameter's lane, creating the lane if needed.</summary>
    private void SelectParameterLane(PlaylistTrack track, string typeName, string parameterName, int vstId)
    {
        track.ParameterLanes ??= new();
        // The key follows the "param:Type|Name" form that LanePoints and LaneRange recognise by
        // its prefix.
        string key = "param:" + typeName + "|" + parameterName;
        var lane = track.ParameterLanes.FirstOrDefault(l => l.Key == key);
        if (lane == null)
        {
            lane = new ParameterLane
            { Key = key, PluginTypeName = typeName, ParameterName = parameterName, VstParameterId = vstId };
            track.ParameterLanes.Add(lane);
        }
        else if (vstId >= 0) lane.VstParameterId = vstId;

        track.AutomationLane = key;
        track.ShowAutomation = true;
        DrawTimeline();
    }
    #endregion
}
