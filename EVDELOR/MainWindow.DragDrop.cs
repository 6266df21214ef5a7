/*
 * Handles what the user drags, drops and clicks in the main window's track area. It builds the
 * side panel that lists Evdelor effects and external VST plugins, and starts drags of them under
 * the "Vst3Plugin" format. It accepts drops of plugins, library files and Explorer files onto the
 * track canvas or the master strip, turning them into plugin slots, sampler assignments, imported
 * MIDI or audio clips. A drop reads the canvas position to pick a track and a snapped start bar,
 * and pushes undo before it changes the project. Recording is a toggle that stops MIDI recording,
 * finishes an audio take or starts one, and keeps a placeholder clip in the project while audio
 * records. Toasts share one reusable timer, and track headers handle selection, renaming and a
 * context menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Midi;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using EVDELOR.Engine;
using System.Windows.Media.Effects;

namespace EVDELOR
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the earliest-starting MIDI clip on the track, or creates a 4-bar "Drum Pattern"
        /// clip at bar 1 when the track has none. A new clip becomes the selected, active and only
        /// selected clip, and the timeline is redrawn.
        /// </summary>
        private PlaylistClip GetOrCreateMidiClip(PlaylistTrack track)
        {
            var clip = project.Clips
                .Where(c => c.TrackId == track.Id && c.IsMidi)
                .OrderBy(c => c.StartBar)
                .FirstOrDefault();

            if (clip == null)
            {

                // Undo is pushed only on the create path, before the clip is added, so undoing
                // removes the new clip. Reusing an existing clip records nothing.
                PushUndo();
                clip = new PlaylistClip
                {
                    TrackId = track.Id,
                    Name = "Drum Pattern",
                    IsMidi = true,
                    StartBar = 1,
                    LengthBars = 4,
                    MidiNotes = new List<MidiNote>()
                };
                project.Clips.Add(clip);
                selectedMidiClipId = clip.Id;
                activeClipId = clip.Id;
                selectedClipIds.Clear();
                selectedClipIds.Add(clip.Id);
                DrawTimeline();
            }

            return clip;
        }
        /// <summary>
        /// Gives the track the first file of the first non-empty category, checked in the order
        /// listed. If the "Drum Kit (808)" folder is missing, or every listed category is empty or
        /// absent, SamplerPath is left unchanged.
        /// </summary>
        private void AssignDrumKitSample(PlaylistTrack track)
        {
            var drumKitFolder = project.LibraryFolders.FirstOrDefault(f => f.Name == "Drum Kit (808)");
            if (drumKitFolder == null) return;

            string[] priorityCategories = { "Kicks", "808s", "Snares", "Claps", "Hi-Hats" };

            foreach (var catName in priorityCategories)
            {
                var cat = drumKitFolder.SubFolders.FirstOrDefault(s => s.Name == catName);
                if (cat != null && cat.Files.Count > 0)
                {
                    track.SamplerPath = cat.Files[0].FilePath;
                    break;
                }
            }
        }
        private void RefreshVst3UI()
        {
            // The panel is rebuilt from scratch on every call, so clearing first keeps entries
            // from being listed twice after a rescan.
            Vst3Panel.Children.Clear();


            var evdelorPluginsHeader = new Border
            {
                Background = (Brush)Application.Current.Resources["ControlBackground"],
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10,8,10,8),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0,0,0,5)
            };
            var evdelorHeaderText = new StackPanel { Orientation = Orientation.Horizontal };
            evdelorHeaderText.Children.Add(new TextBlock { Text = "✨ ", Foreground = (Brush)Application.Current.Resources["TextPrimary"], FontSize = 12 });
            evdelorHeaderText.Children.Add(new TextBlock { Text = "Evdelor FX", Foreground = (Brush)Application.Current.Resources["TextPrimary"], FontWeight = FontWeights.Bold, FontSize = 11 });
            evdelorPluginsHeader.Child = evdelorHeaderText;

            // Both sections start expanded. Clicking a section's header toggles its content
            // between Visible and Collapsed.
            var evdelorContent = new StackPanel { Margin = new Thickness(10, 0, 0, 10), Visibility = Visibility.Visible };
            evdelorPluginsHeader.MouseLeftButtonDown += (s, ev) =>
            {
                evdelorContent.Visibility = evdelorContent.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            };

            // The built-in list is copied before the loop, so it is walked as a snapshot.
            var builtInPlugins = PluginLoader.DiscoveredPlugins.ToList();
            foreach (var plugin in builtInPlugins)
            {
                var pluginText = new TextBlock
                {
                    Text = "🎛️ " + plugin.DisplayName,
                    Foreground = (Brush)Application.Current.Resources["TextSecondary"],
                    FontSize = 11,
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = plugin,
                    Margin = new Thickness(0, 4, 0, 4)
                };
                // The drag starts on MouseMove while the left button is down, not on MouseDown, so
                // a plain click never begins a drag.
                pluginText.MouseMove += (s, ev) =>
                {
                    if (ev.LeftButton == MouseButtonState.Pressed)
                    {
                        var p = pluginText.Tag as PluginLoader.PluginDescriptor;
                        if (p != null)
                        {
                            // Evdelor entries reuse Vst3PluginInfo as the payload, but Path
                            // carries the descriptor's TypeName rather than a file path. The drop
                            // handlers depend on this to tell the two kinds apart.
                            DragDrop.DoDragDrop(pluginText, new DataObject("Vst3Plugin", new Vst3PluginInfo { Name = p.DisplayName, Path = p.TypeName }), DragDropEffects.Copy);
                        }
                    }
                };
                pluginText.MouseEnter += (s, ev) => pluginText.Foreground = (Brush)Application.Current.Resources["TextPrimary"];
                pluginText.MouseLeave += (s, ev) => pluginText.Foreground = (Brush)Application.Current.Resources["TextSecondary"];
                evdelorContent.Children.Add(pluginText);
            }
            Vst3Panel.Children.Add(evdelorPluginsHeader);
            Vst3Panel.Children.Add(evdelorContent);


            // With no external plugins, only the Evdelor section and this hint are shown, and the
            // VST group is never built.
            if (Vst3PluginManager.DiscoveredPlugins.Count == 0)
            {
                Vst3Panel.Children.Add(new TextBlock { Text = "No plugins found. Go to Preferences.", Foreground = (Brush)Application.Current.Resources["TextSecondary"], FontSize = 10, Margin = new Thickness(5) });
                return;
            }

            var vstPluginsGroup = new StackPanel { Margin = new Thickness(0, 0, 0, 5) };


            var vstPluginsHeader = new Border
            {
                Background = (Brush)Application.Current.Resources["ControlBackground"],
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Cursor = Cursors.Hand
            };
            var vstHeaderText = new StackPanel { Orientation = Orientation.Horizontal };
            vstHeaderText.Children.Add(new TextBlock { Text = "🔌 ", Foreground = (Brush)Application.Current.Resources["TextPrimary"], FontSize = 12 });
            vstHeaderText.Children.Add(new TextBlock { Text = "VST Plugins", Foreground = (Brush)Application.Current.Resources["TextPrimary"], FontWeight = FontWeights.Bold, FontSize = 11 });
            vstPluginsHeader.Child = vstHeaderText;

            var vstContent = new StackPanel { Margin = new Thickness(10, 0, 0, 0), Visibility = Visibility.Visible };
            vstPluginsHeader.MouseLeftButtonDown += (s, ev) =>
            {
                vstContent.Visibility = vstContent.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            };

            foreach (var plugin in Vst3PluginManager.DiscoveredPlugins)
            {
                string prefix = plugin.IsVst2 ? "📦 [VST2] " : "🔌 [VST3] ";
                var pluginText = new TextBlock
                {
                    Text = prefix + plugin.Name,
                    Foreground = (Brush)Application.Current.Resources["TextSecondary"],
                    FontSize = 11,
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = plugin,
                    Margin = new Thickness(0, 2, 0, 2)
                };
                pluginText.MouseMove += (s, ev) =>
                {
                    if (ev.LeftButton == MouseButtonState.Pressed)
                    {
                        var p = pluginText.Tag as Vst3PluginInfo;
                        if (p != null)
                        {
                            // External plugins travel as their own Vst3PluginInfo object, so Path
                            // stays the plugin's file path.
                            DragDrop.DoDragDrop(pluginText, new DataObject("Vst3Plugin", p), DragDropEffects.Copy);
                        }
                    }
                };
                pluginText.MouseEnter += (s, ev) => pluginText.Foreground = (Brush)Application.Current.Resources["TextPrimary"];
                pluginText.MouseLeave += (s, ev) => pluginText.Foreground = (Brush)Application.Current.Resources["TextSecondary"];
                vstContent.Children.Add(pluginText);
            }

            vstPluginsGroup.Children.Add(vstPluginsHeader);
            vstPluginsGroup.Children.Add(vstContent);

            Vst3Panel.Children.Add(vstPluginsGroup);
        }
        /// <summary>
        /// Copy is allowed for library files, plugins and Explorer file drops, and None for
        /// anything else. Marking the event handled keeps that effect from being overridden.
        /// </summary>
        private void TracksCanvas_DragOver(object sender, DragEventArgs e)
        {
            bool allowed = e.Data.GetDataPresent("LibraryFile")
                || e.Data.GetDataPresent("Vst3Plugin")
                || e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = allowed ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Returns the first track of the requested kind, appending a new one when none exists. The
        /// new track is taken to be the last item of project.Tracks.
        /// </summary>
        private PlaylistTrack RequireTrack(bool midi)
        {
            // With no tracks at all, one of the requested kind is added first, so the lookup below
            // normally finds it.
            if (project.Tracks.Count == 0) AddNewTrack(midi);

            if (midi)
            {
                var midiTrack = project.Tracks.FirstOrDefault(t => t.IsMidi);
                if (midiTrack != null) return midiTrack;
                AddNewTrack(true);
                return project.Tracks[project.Tracks.Count - 1];
            }

            var audioTrack = project.Tracks.FirstOrDefault(t => !t.IsMidi);
            if (audioTrack != null) return audioTrack;
            AddNewTrack(false);
            return project.Tracks[project.Tracks.Count - 1];
        }

        /// <summary>
        /// A plugin payload is checked first and returns early. Otherwise the payload is a file,
        /// placed by where it lands: over the header column it can set a sampler; in the lane it
        /// becomes a MIDI import or an audio clip.
        /// </summary>
        private void TracksCanvas_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("Vst3Plugin"))
            {
                if (project.Tracks.Count == 0) AddNewTrack(false);
                // If AddNewTrack still leaves no tracks, the drop is abandoned.
                if (project.Tracks.Count == 0) return;

                var plugin = (Vst3PluginInfo)e.Data.GetData("Vst3Plugin");
                var pos = e.GetPosition(TracksCanvas);
                // Rows are TrackHeight tall, so the row is Y divided by that height, rounded down.
                // A drop 2.5 rows down picks index 2, and a drop below the last row is clamped to
                // the last track.
                int trackIndex = (int)Math.Floor(pos.Y / TrackHeight);
                trackIndex = Math.Clamp(trackIndex, 0, project.Tracks.Count - 1);

                var track = project.Tracks[trackIndex];

                // Evdelor entries (built-in or from Plugins/Evdelor) are dragged with their TypeName
                // packed into Vst3PluginInfo.Path (see RefreshVst3UI), so matching Path against a
                // PluginLoader TypeName is how an Evdelor effect is told apart from an external VST.
                var evdelor = PluginLoader.DiscoveredPlugins.FirstOrDefault(p => p.TypeName == plugin.Path);
                bool isBuiltIn = evdelor != null;

                // An Evdelor effect stores its type name with its descriptor's AssemblyPath ("Built-in"
                // or its DLL), while an external plugin stores its display name and file path and is
                // flagged as VST3.
                var pluginState = new PluginState
                {
                    TypeName = isBuiltIn ? plugin.Path : plugin.Name,
                    AssemblyPath = isBuiltIn ? evdelor!.AssemblyPath : plugin.Path,
                    IsVst3 = !isBuiltIn
                };

                PushUndo();
                track.Plugins.Add(pluginState);
                // The bottom panel switches to this track's plugin editor, out of master mode, so
                // the new plugin is shown at once.
                _showPluginEditor = true;
                _isMasterPluginEditor = false;
                selectedTrackId = track.Id;
                UpdateBottomPanel();

                // The audio graph is rebuilt only while playing; a stopped engine picks up the
                // change later.
                if (audioEngine.IsPlaying) RebuildAudioGraph();
                return;
            }


            string sourcePath = null;
            string libName = null;

            // A library item wins over an Explorer drop. From Explorer, only the first of several
            // dropped files is used, and its name without extension becomes the clip name.
            if (e.Data.GetDataPresent("LibraryFile"))
            {
                var item = (LibraryFile)e.Data.GetData("LibraryFile");
                sourcePath = item.FilePath;
                libName = item.Name;
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    sourcePath = files[0];
                    libName = Path.GetFileNameWithoutExtension(sourcePath);
                }
            }

            if (string.IsNullOrEmpty(sourcePath)) return;

            // MIDI is recognised only by a ".mid" extension, in any letter case.
            bool isMidi = sourcePath.EndsWith(".mid", StringComparison.OrdinalIgnoreCase);

            if (project.Tracks.Count == 0) AddNewTrack(isMidi);
            if (project.Tracks.Count == 0) return;

            // The path is remembered for any dropped file, before the header, MIDI and MIDI-track
            // checks below, so it is set even when no clip is created.
            _lastUsedAudioSourcePath = sourcePath;

            var dropPos = e.GetPosition(TracksCanvas);
            // A drop on the header column never creates a clip. Only a non-.mid file dropped on a
            // MIDI track's header changes anything, replacing that track's sampler. All other
            // header drops are ignored.
            if (dropPos.X < HeaderWidth)
            {

                int tIdx = (int)Math.Floor(dropPos.Y / TrackHeight);
                tIdx = Math.Clamp(tIdx, 0, project.Tracks.Count - 1);
                var track = project.Tracks[tIdx];

                if (track.IsMidi && !sourcePath.EndsWith(".mid", StringComparison.OrdinalIgnoreCase))
                {
                    PushUndo();
                    track.SamplerPath = sourcePath;
                    track.Instrument = ""; // a synth track becomes a sampler track
                    DrawTimeline();
                    if (audioEngine.IsPlaying) RebuildAudioGraph();
                }
                return;
            }

            int targetTrackIndex = (int)Math.Floor(dropPos.Y / TrackHeight);
            targetTrackIndex = Math.Clamp(targetTrackIndex, 0, project.Tracks.Count - 1);

            var targetTrack = project.Tracks[targetTrackIndex];
            // Pixels past the header are converted to a 1-based bar, rounded to the nearest
            // SnapStep multiple, and floored at bar 1. With BarWidth 100 and SnapStep 0.25, an X
            // of 260 past the header gives 3.6, then 14.4 steps, rounded to 14, so bar 3.5.
            // Math.Round sends exact midpoints to the even step.
            double snappedStartBar = Math.Max(1, Math.Round(((dropPos.X - HeaderWidth) / BarWidth + 1) / SnapStep) * SnapStep);

            // A positive result is treated as the file's tempo; zero or less means the tempo is
            // unknown.
            double fileBpm = GetFileBpm(sourcePath);

            // The project takes the file's tempo only when it has no clips yet, so the first
            // tempo-tagged drop sets the song tempo. The BPM box is updated to match, with one
            // decimal.
            if (fileBpm > 0 && project.Clips.Count == 0)
            {
                project.TempoBpm = fileBpm;
                BpmTextBox.Text = fileBpm.ToString("0.0");
            }

            if (isMidi)
            {
                // MIDI files go to PlaceImportedMidi whatever kind the target track is.
                PlaceImportedMidi(sourcePath, libName ?? "MIDI", targetTrack, snappedStartBar);
                return;
            }

            // Audio dropped in a MIDI track's lane is ignored. The project tempo may already have
            // been changed above.
            if (targetTrack.IsMidi)
            {
                return;
            }

            PushUndo();
            // Four beats per bar: 240 / BPM gives seconds per bar. At 120 BPM one bar is 2 s. A
            // file that states its tempo is measured at that tempo, which a warped clip plays at.
            double secondsPerBar = 240.0 / (fileBpm > 0 ? fileBpm : project.TempoBpm);
            // If the file can't be opened or read, the clip keeps this 4-bar length.
            double audioLengthBars = 4.0;

            try
            {
                using (var reader = new AudioFileReader(sourcePath))
                {
                    // Length is duration divided by seconds per bar, rounded to two decimals and
                    // floored at a quarter bar. A 10 s file at 120 BPM gives 10 / 2 = 5 bars, and
                    // a 0.3 s file gives 0.15, raised to 0.25.
                    audioLengthBars = Math.Max(0.25, Math.Round(reader.TotalTime.TotalSeconds / secondsPerBar, 2));
                }
            }
            catch { }

            // Warp is set only when the file states a tempo. Otherwise OriginalBpm falls back to
            // the project tempo.
            var clip = new PlaylistClip
            {
                TrackId = targetTrack.Id,
                Name = libName ?? "Audio",
                SourcePath = sourcePath,
                StartBar = snappedStartBar,
                LengthBars = audioLengthBars,
                OriginalBpm = fileBpm > 0 ? fileBpm : project.TempoBpm,
                Warp = fileBpm > 0
            };

            project.Clips.Add(clip);
            activeClipId = clip.Id;
            selectedClipIds.Clear();
            selectedClipIds.Add(clip.Id);
            DrawTimeline();

            if (audioEngine.IsPlaying) RebuildAudioGraph();
        }

        /// <summary>
        /// Maps a plugin payload the same way as a track drop, then appends it to the master chain
        /// and opens the editor in master mode. Payloads of any other format are ignored.
        /// </summary>
        private void Master_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("Vst3Plugin"))
            {
                var plugin = (Vst3PluginInfo)e.Data.GetData("Vst3Plugin");
                var evdelor = PluginLoader.DiscoveredPlugins.FirstOrDefault(p => p.TypeName == plugin.Path);
                bool isBuiltIn = evdelor != null;

                var pluginState = new PluginState
                {
                    TypeName = isBuiltIn ? plugin.Path : plugin.Name,
                    AssemblyPath = isBuiltIn ? evdelor!.AssemblyPath : plugin.Path,
                    IsVst3 = !isBuiltIn
                };

                PushUndo();
                project.MasterPlugins.Add(pluginState);
                _isMasterPluginEditor = true;
                _showPluginEditor = true;
                UpdateBottomPanel();

                if (audioEngine.IsPlaying) RebuildAudioGraph();
            }
        }

        private void Master_DragOver(object sender, DragEventArgs e)
        {
            // Only plugins are accepted on the master strip, which matches Master_Drop.
            e.Effects = e.Data.GetDataPresent("Vst3Plugin") ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private async void Record_Click(object sender, MouseButtonEventArgs e)
        {
            // The click is marked handled before the await, while the event is still routing, and
            // even when recording fails.
            e.Handled = true;
            try
            {
                // This handler is async void, so the catch stops a failure from escaping the UI
                // event and reports it in a warning box instead.
                await ToggleRecordingAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Recording", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Exposes the engine's current input level, read live on each access.
        /// </summary>
        public float InputLevel => audioEngine.InputLevel;
        public void ApplySavedAudioSettings()
        {
            try
            {
                // The saved settings are applied to the engine first, then the MIDI input stored
                // in them is opened. If applying the engine settings throws, the MIDI input is not
                // opened, and either failure is shown as a warning.
                var settings = AudioSettingsStore.Load();
                audioEngine.ApplySettings(settings);
                _midiIn.Open(AudioSettingsStore.Load().MidiInput);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Audio", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// After a plugin scan, rescans the Evdelor plugins, rebuilds the side panel and reloads
        /// every open plugin browser window. It then reports the caller's scan totals in a toast;
        /// any exception becomes a toast instead.
        /// </summary>
        public void NotifyPluginsChanged(Vst3PluginManager.PluginScanResult result)
        {
            try
            {
                PluginLoader.Rescan();
                RefreshVst3UI();
                foreach (var browser in Application.Current.Windows.OfType<PluginBrowserWindow>())
                    browser.ReloadFromCatalog();
                ShowToast($"Found {result.Total} plugins ({result.Added} new)");
            }
            catch (Exception ex)
            {
                ShowToast("Couldn't refresh the plugin list: " + ex.Message);
            }
        }

        private void ShowToast(string text)
        {
            // Does nothing if the toast elements are not present.
            if (Toast == null || ToastText == null) return;
            ToastText.Text = text;
            Toast.Visibility = Visibility.Visible;
            // One timer is created on first use and reused. Stopping and restarting it resets the
            // 3.2 s countdown, so a new toast extends the display time. Removing the handler
            // before adding it keeps exactly one HideToast subscription.
            _toastTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
            _toastTimer.Stop();
            _toastTimer.Tick -= HideToast;
            _toastTimer.Tick += HideToast;
            _toastTimer.Start();
        }
        private void HideToast(object sender, EventArgs e)
        {
            _toastTimer?.Stop();
            if (Toast != null) Toast.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Saves the take next to the project file once the project has been saved, and in the
        /// shared recordings folder otherwise. The folder is created if missing, and the file is
        /// named from the local time to the second.
        /// </summary>
        string NewRecordingPath()
        {
            string folder = string.IsNullOrEmpty(_projectFilePath)
                ? AppPaths.RecordingsFolder
                : Path.GetDirectoryName(_projectFilePath) ?? AppPaths.RecordingsFolder;
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, $"Rec_{DateTime.Now:yyyyMMdd_HHmmss}.wav");
        }
        /// <summary>
        /// Toggles recording, then stops the transport and rewinds to 0. Failures from the stop or
        /// seek are reported in a warning box.
        /// </summary>
        async Task StopRecordingAndReturnAsync()
        {
            try
            {
                await ToggleRecordingAsync();
                audioEngine.Stop();
                SeekTo(0);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Recording", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Tests its states in this order: a MIDI recording in progress or armed is stopped first;
        /// then a running audio take or count-in is finished and placed as a clip; otherwise a new
        /// take is started. Any exception removes the placeholder clip, clears the path and is
        /// reported.
        /// </summary>
        private async Task ToggleRecordingAsync()
        {
            try
            {
                if (_isMidiRecording || audioEngine.IsMidiArmed)
                {
                    StopMidiRecording();
                    return;
                }

                if (audioEngine.IsRecording || audioEngine.IsCountIn)
                {
                    // The placeholder clip and the pending path are cleared before the result is
                    // checked, so a cancelled or failed take leaves nothing behind in the project.
                    RecordResult stopped = await audioEngine.EndRecordingAsync();
                    if (_recordingClip != null)
                    {
                        project.Clips.Remove(_recordingClip);
                        _recordingClip = null;
                    }
                    _recordingFilePath = null;

                    // A cancelled take closes quietly, with only a redraw and no message.
                    if (stopped.Cancelled)
                    {
                        DrawTimeline();
                        return;
                    }
                    if (!stopped.Success)
                    {
                        MessageBox.Show(stopped.Error ?? "Couldn't save the recording.", "Recording",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        DrawTimeline();
                        return;
                    }

                    // The take goes to the armed audio track, else the selected audio track, else
                    // the first audio track, else a newly appended one.
                    var recordTrack = project.Tracks.FirstOrDefault(t => t.Id == _armedAudioTrackId && !t.IsMidi)
                                   ?? project.Tracks.FirstOrDefault(t => t.Id == selectedTrackId && !t.IsMidi)
                                   ?? project.Tracks.FirstOrDefault(t => !t.IsMidi);
                    if (recordTrack == null)
                    {
                        AddNewTrack(false);
                        recordTrack = project.Tracks.Last();
                    }

                    // Start, duration and the measured latency are converted into a bar position,
                    // length and source offset at the current tempo.
                    RecordPlacement place = CaptureConvert.Place(
                        stopped.StartSeconds, stopped.DurationSeconds, stopped.LatencySeconds, project.TempoBpm);

                    // A take judged too short is logged and reported, and no clip or undo entry is
                    // added.
                    if (place.TooShort)
                    {
                        AppLog.Write("record clip dropped: placed duration " + place.DurationSeconds.ToString("F3"));
                        MessageBox.Show("Recording is too short. Check the input device and that the microphone is not muted.",
                            "Recording", MessageBoxButton.OK, MessageBoxImage.Warning);
                        DrawTimeline();
                        return;
                    }

                    // Undo is pushed only once a real clip is about to be added; the placeholder
                    // was never part of an undo step.
                    PushUndo();
                    project.Clips.Add(new PlaylistClip
                    {
                        TrackId = recordTrack.Id,
                        Name = "Recording",
                        SourcePath = stopped.Path,
                        StartBar = place.StartBar,
                        LengthBars = Math.Max(0.05, place.LengthBars),
                        SourceOffsetSeconds = place.SourceOffsetSeconds,
                        Warp = false
                    });
                    AppLog.Write($"record clip track={recordTrack.Name} bar={place.StartBar:F2} length={place.LengthBars:F2}");

                    DrawTimeline();
                    // The graph is rebuilt whether or not the transport is playing, so the new
                    // take is part of it.
                    RebuildAudioGraph();
                    return;
                }

                var selected = project.Tracks.FirstOrDefault(t => t.Id == selectedTrackId);
                // The route depends on whether a track is selected and whether it is MIDI. MIDI
                // recording starts only with a selected track.
                RecordRoute route = CaptureConvert.Choose(selected != null, selected?.IsMidi ?? false);
                AppLog.Write($"record click route={route} track={selected?.Name ?? "(none)"} midi={selected?.IsMidi ?? false}");

                if (route == RecordRoute.Midi && selected != null)
                {
                    await StartMidiRecordingAsync(selected);
                    return;
                }

                // Any other route records audio into the selected audio track, or into a newly
                // appended one. That track is then selected and armed, so the stop branch finds it
                // again.
                var audioTrack = selected != null && !selected.IsMidi ? selected : null;
                if (audioTrack == null)
                {
                    AddNewTrack(false);
                    audioTrack = project.Tracks.Last();
                }
                selectedTrackId = audioTrack.Id;
                _armedAudioTrackId = audioTrack.Id;

                string path = NewRecordingPath();
                _recordingFilePath = path;
                // A count-in is used only when it is enabled and the transport is not already
                // playing.
                bool countIn = audioEngine.CountInEnabled && !audioEngine.IsPlaying;
                RecordResult started = await audioEngine.BeginRecordingAsync(path, project, countIn);
                if (!started.Success)
                {
                    _recordingFilePath = null;
                    MessageBox.Show(started.Error ?? "Couldn't start recording.", "Recording",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The tempo is floored at 1 so the division cannot blow up. At 120 BPM a bar is 2
                // s, so a take starting at 6 s begins at 6 / 2 + 1 = bar 4.
                double secondsPerBar = 240.0 / Math.Max(1, project.TempoBpm);
                _recordingStartBar = started.StartSeconds / secondsPerBar + 1;
                // A thin "Recording..." placeholder marks the take on the timeline. It is kept in
                // _recordingClip so the stop branch or the catch can remove it.
                _recordingClip = new PlaylistClip
                {
                    TrackId = audioTrack.Id,
                    Name = "Recording...",
                    StartBar = _recordingStartBar,
                    LengthBars = 0.05,
                    IsMidi = false
                };
                project.Clips.Add(_recordingClip);
                DrawTimeline();
            }
            catch (Exception ex)
            {
                if (_recordingClip != null)
                {
                    project.Clips.Remove(_recordingClip);
                    _recordingClip = null;
                }
                _recordingFilePath = null;
                DrawTimeline();
                MessageBox.Show(ex.Message, "Recording", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// The header Border's Tag holds the track id. A click selects the track, leaves master
        /// editor mode, and records a header drag starting from this track's index. The plugin
        /// editor, if shown, is refreshed for the new track.
        /// </summary>
        private void TrackHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border b && b.Tag is string trackId)
            {
                selectedTrackId = trackId;
                _isMasterPluginEditor = false;
                _dragStartTrackIndex = project.Tracks.FindIndex(t => t.Id == trackId);
                _isDraggingTrackHeader = true;
                UpdateTrackHeaderSelection();

                if (_showPluginEditor) UpdateBottomPanel();

                // A double click opens a rename prompt for the same track.
                if (e.ClickCount == 2)
                {
                    var track = project.Tracks.FirstOrDefault(t => t.Id == trackId);
                    if (track != null)
                    {
                        var result = ShowInputDialog("Rename Track", track.Name);
                        // A blank or cancelled entry leaves the name unchanged, and no undo step;
                        // the new name is stored trimmed.
                        if (!string.IsNullOrWhiteSpace(result))
                        {
                            PushUndo();
                            track.Name = result.Trim();
                            DrawTimeline();
                            DrawMixer();
                        }
                    }
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Opens a context menu at the clicked header, offering the synth editor, volume and pan
        /// automation, then the track's plugin automation items.
        /// </summary>
        private void TrackHeader_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border header || header.Tag is not string trackId) return;
            var track = project.Tracks.FirstOrDefault(t => t.Id == trackId);
            if (track == null) return;

            var menu = new ContextMenu();
            var synthItem = new MenuItem { Header = "EVDELOR Synth..." };
            synthItem.Click += (s, ev) =>
            {
                // The editor turns the track into a synth track, so the switch gets an undo
                // entry of its own.
                PushUndo();
                OpenSynthEditor(track);
                RebuildAudioGraph();
            };
            menu.Items.Add(synthItem);
            menu.Items.Add(new Separator());

            // The built-in lanes are picked by key, as LanePoints reads them: "volume" and "pan".
            foreach (var (title, lane) in new[] { ("Automate Volume", "volume"), ("Automate Pan", "pan") })
            {
                var laneItem = new MenuItem { Header = title };
                laneItem.Click += (s, ev) =>
                {
                    // Choosing a lane shows it on the track without pushing an undo entry.
                    track.AutomationLane = lane;
                    track.ShowAutomation = true;
                    DrawTimeline();
                };
                menu.Items.Add(laneItem);
            }
            AddPluginAutomationItems(menu, track);

            menu.PlacementTarget = header;
            menu.IsOpen = true;
            e.Handled = true;
        }
    }
}
