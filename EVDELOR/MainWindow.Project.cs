/*
 * Handles the main window's project-level actions: keeping the global sample library and favorites
 * on disk, adding and deleting tracks, importing files, saving and opening projects, undo and
 * redo, timeline scrolling and zoom, and creating the built-in piano and drum samples. Every
 * action works on the shared `project` object and the window's selection fields, then redraws the
 * timeline, mixer or bottom panel. Actions that change the project call PushUndo first, so the
 * snapshot holds the state from before the change and `_dirty` is set. Undo snapshots are JSON
 * copies of the project without the library and favorites, so undoing never changes the library.
 * RestoreFromJson puts those two lists back after it swaps the project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NAudio.Wave;
using Microsoft.Win32;
using OwnVST3Host;

namespace EVDELOR
{
    public partial class MainWindow : Window
    {
        private void LoadGlobalLibrary()
        {
            // Each of the two files is read on its own. If a file is missing, unreadable or not
            // valid JSON, or holds a JSON null, the list already on the project stays as it is.
            if (File.Exists(LibraryFilePath)) {
                try {
                    string json = File.ReadAllText(LibraryFilePath);
                    var folders = JsonSerializer.Deserialize<List<LibraryFolder>>(json);
                    if (folders != null) project.LibraryFolders = folders;
                } catch { }
            }
            if (File.Exists(AppPaths.FavoritesFile)) {
                try {
                    var favorites = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(AppPaths.FavoritesFile));
                    if (favorites != null) project.Favorites = favorites;
                } catch { }
            }
        }

        /// <summary>
        /// The library is written indented and the favorites compact. Any failure is swallowed; if
        /// the first write throws, the favorites file is not written either.
        /// </summary>
        private void SaveGlobalLibrary()
        {
            try {
                File.WriteAllText(LibraryFilePath, JsonSerializer.Serialize(project.LibraryFolders, new JsonSerializerOptions { WriteIndented = true }));
                File.WriteAllText(AppPaths.FavoritesFile, JsonSerializer.Serialize(project.Favorites));
            }
            catch { }
        }

        private void AddTrack_Click(object sender, RoutedEventArgs e)
        {
            // The button's own context menu is opened below it on a normal click, so the audio or
            // MIDI choice appears without a right-click.
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                btn.ContextMenu.IsOpen = true;
            }
        }

        private void AddAudioTrack_Click(object sender, RoutedEventArgs e) => AddNewTrack(false);
        private void AddMidiTrack_Click(object sender, RoutedEventArgs e) => AddNewTrack(true);

        private void AddNewTrack(bool isMidi)
        {
            // The snapshot is taken before the track is added, so an undo removes it.
            PushUndo();
            string[] trackColors = new[] { "#7C3AED", "#2563EB", "#DB2777", "#059669", "#D97706", "#DC2626" };
            // The number in the name is the new track count. For example, with two tracks the next
            // one is "Audio 3" or "MIDI 3".
            int i = project.Tracks.Count + 1;
            string trackName = isMidi ? $"MIDI {i}" : $"Audio {i}";
            // Colors cycle through the six entries by track count: the seventh track (count 6)
            // gets the first color again.
            var t = new PlaylistTrack { Name = trackName, Color = trackColors[project.Tracks.Count % trackColors.Length], IsMidi = isMidi };
            project.Tracks.Add(t);
            selectedTrackId = t.Id;
            // A newly added track is selected, which switches the plugin editor away from the
            // master chain.
            _isMasterPluginEditor = false;
            DrawTimeline(); DrawMixer(); UpdateBottomPanel(); Focus();
        }

        private void DeleteTrack_Click(object sender, RoutedEventArgs e)
        {
            // The track id comes from the sender's Tag; a sender without a string Tag is ignored.
            if (sender is not FrameworkElement { Tag: string trackId }) return;
            var track = project.Tracks.FirstOrDefault(t => t.Id == trackId);
            if (track == null) return;

            PushUndo();
            // The track's VST3 instances are retired with it.
            foreach (var state in track.Plugins.Where(p => p.IsVst3).ToList()) DestroyVstInstance(state);
            // The ids are collected before RemoveAll, because the selection below has to be
            // cleared of those clips once they are gone.
            var clipIds = project.Clips.Where(c => c.TrackId == trackId).Select(c => c.Id).ToList();
            project.Clips.RemoveAll(c => c.TrackId == trackId);
            project.Tracks.Remove(track);

            // Selection that pointed into the removed track is dropped with it.
            selectedClipIds.RemoveWhere(clipIds.Contains);
            if (activeClipId != null && clipIds.Contains(activeClipId)) activeClipId = null;
            if (selectedMidiClipId != null && clipIds.Contains(selectedMidiClipId)) selectedMidiClipId = null;
            if (_armedAudioTrackId == trackId) _armedAudioTrackId = null;
            // If the deleted track was selected, the selection moves to the first remaining track,
            // or to null when none is left.
            if (selectedTrackId == trackId) selectedTrackId = project.Tracks.FirstOrDefault()?.Id;

            DrawTimeline(); DrawMixer(); UpdateBottomPanel();
            // The audio graph is rebuilt only during playback, so the engine stops reading the
            // removed clips and plugins.
            if (audioEngine.IsPlaying) RebuildAudioGraph();
            // The click is marked handled so it goes no further up the visual tree.
            e.Handled = true;
        }

        private void CreateMidiClipAtPlayhead()
        {
            // Prefers the selected track if it is a MIDI track, then the first MIDI track in the
            // list.
            var selectedTrack = project.Tracks.FirstOrDefault(t => t.Id == selectedTrackId && t.IsMidi);
            if (selectedTrack == null)
            {
                selectedTrack = project.Tracks.FirstOrDefault(t => t.IsMidi);
            }
            if (selectedTrack == null)
            {
                MessageBox.Show("No MIDI tracks found. Please add a MIDI track first.");
                return;
            }

            // The clip's track becomes the selected track before the undo snapshot is taken.
            selectedTrackId = selectedTrack.Id;
            PushUndo();
            // A bar is four beats. At 120 BPM that is 60 / 120 * 4 = 2 seconds per bar.
            double secondsPerBar = 60.0 / project.TempoBpm * 4.0;
            // Bars are numbered from 1. At 120 BPM with the playhead at 5 seconds, this gives 5 /
            // 2 + 1 = 3.5.
            double playheadBar = (audioEngine.PositionSeconds / secondsPerBar) + 1.0;

            // Rounds to the nearest snap step and never starts before bar 1. With a SnapStep of 1,
            // 3.5 rounds to 4 (Math.Round rounds halves to even). With a SnapStep of 0.25 it stays
            // 3.5.
            double startBar = Math.Max(1.0, Math.Round(playheadBar / SnapStep) * SnapStep);

            var clip = new PlaylistClip
            {
                TrackId = selectedTrack.Id,
                Name = "MIDI Clip",
                IsMidi = true,
                StartBar = startBar,
                LengthBars = 4.0,
                MidiNotes = new List<MidiNote>()
            };
            // The new clip becomes the only selected clip and the clip open in the MIDI editor.
            project.Clips.Add(clip);
            selectedMidiClipId = clip.Id;
            activeClipId = clip.Id;

            selectedClipIds.Clear();
            selectedClipIds.Add(clip.Id);

            DrawTimeline();
            UpdateBottomPanel();
        }

        private void ImportAudio_Click(object sender, RoutedEventArgs e)
        {
            // Multiple files can be chosen, and they are laid out one after another by
            // ProcessImportFiles.
            var dlg = new OpenFileDialog
            {
                Title = "Import Audio",
                Filter = "Audio Files|*.wav;*.mp3;*.mid|All Files|*.*",
                Multiselect = true
            };

            if (dlg.ShowDialog() == true)
            {
                ProcessImportFiles(dlg.FileNames);
            }
        }

        private void ProcessImportFiles(string[] files)
        {
            // Nothing is imported, and no undo snapshot is taken, while the project has no tracks.
            if (project.Tracks.Count == 0) { MessageBox.Show("Please add a track first!"); return; }
            PushUndo();

            int currentBar = 1;
            if (project.Clips.Count > 0)
            {
                // Looking for the end of the clip that ends last, whichever was added last, from
                // the next whole bar so nothing overlaps it
                currentBar = (int)Math.Ceiling(project.Clips.Max(c => c.StartBar + c.LengthBars));
            }

            // Audio clips go onto the first non-MIDI track. If every track is MIDI, they go onto
            // the first track.
            var audioTrack = project.Tracks.FirstOrDefault(t => !t.IsMidi) ?? project.Tracks[0];

            foreach (var file in files)
            {
                // Each file in turn is recorded as the last used source, so after the loop the
                // last file in the batch is the one kept.
                _lastUsedAudioSourcePath = file;
                double detectedBpm = GetFileBpm(file);
                // A detected tempo becomes the project tempo only while the project has no clips.
                // Once a clip has been added in this batch, later files no longer change it.
                if (detectedBpm > 0 && project.Clips.Count == 0)
                {
                    project.TempoBpm = detectedBpm;
                    BpmTextBox.Text = detectedBpm.ToString("0.0");
                }

                // A file that states its tempo is measured at that tempo, which a warped clip
                // plays at; otherwise at the project tempo.
                double secondsPerBar = 60.0 / (detectedBpm > 0 ? detectedBpm : project.TempoBpm) * 4.0;
                double durationBars = 4.0;
                // A MIDI file skips the length measurement, so durationBars stays at 4.0.
                if (!file.EndsWith(".mid", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using (var reader = new AudioFileReader(file))
                        {
                            // The length in bars is rounded to two places, with a floor of a
                            // quarter bar. At 120 BPM a 10-second file gives 10 / 2 = 5 bars. If
                            // the reader throws, the clip keeps the 4-bar default.
                            durationBars = Math.Max(0.25, Math.Round(reader.TotalTime.TotalSeconds / secondsPerBar, 2));
                        }
                    }
                    catch { }
                }
                else
                {
                    // A MIDI file is placed on a MIDI track as the drop does, and keeps the 4-bar
                    // step.
                    PlaceImportedMidi(file, Path.GetFileNameWithoutExtension(file), RequireTrack(true), currentBar);
                    // Advances to the next whole bar after the placed clip, which is 4 bars for a
                    // MIDI file.
                    currentBar += (int)Math.Ceiling(durationBars);
                    continue;
                }

                // Warp is on only when the file stated a tempo. OriginalBpm falls back to the
                // project tempo, so an unwarped clip has the project tempo as its source tempo.
                project.Clips.Add(new PlaylistClip
                {
                    TrackId = audioTrack.Id,
                    Name = Path.GetFileName(file),
                    SourcePath = file,
                    StartBar = currentBar,
                    LengthBars = durationBars,
                    SourceOffsetSeconds = 0,
                    OriginalBpm = detectedBpm > 0 ? detectedBpm : project.TempoBpm,
                    Warp = detectedBpm > 0
                });
                // Rounds up to a whole bar, so each clip starts on a bar line. A 1.5-bar clip at
                // bar 1 puts the next file at bar 3.
                currentBar += (int)Math.Ceiling(durationBars);
            }

            DrawTimeline();
            if (audioEngine.IsPlaying) RebuildAudioGraph();
        }

        private void ImportFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Select Folder" };
            if (dlg.ShowDialog() == true)
            {
                // The chosen folder is scanned recursively. It is added, saved and shown only if
                // the tree holds at least one matching file.
                LibraryFolder newFolder = CreateFolderTree(dlg.FolderName);
                if (newFolder.Files.Count > 0 || newFolder.SubFolders.Count > 0)
                {
                    project.LibraryFolders.Add(newFolder);
                    SaveGlobalLibrary();
                    RefreshLibraryUI();
                }
            }
        }

        private LibraryFolder CreateFolderTree(string dirPath)
        {
            var folder = new LibraryFolder { Name = Path.GetFileName(dirPath), Path = dirPath };
            // A drive root such as C:\ has no file name, so the full path is used as the name.
            if (string.IsNullOrWhiteSpace(folder.Name)) folder.Name = dirPath; // e.g., root Drive
            
            // Only the three library extensions are kept, matched case-insensitively, and only
            // from this directory; subdirectories are handled by the recursion below. A folder
            // that can't be read is passed over as empty.
            var readable = new EnumerationOptions { MatchType = MatchType.Win32, AttributesToSkip = 0 };
            foreach (var f in Directory.GetFiles(dirPath, "*.*", readable).Where(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".mid", StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                folder.Files.Add(new LibraryFile { Name = Path.GetFileNameWithoutExtension(f), FilePath = f });
            }

            foreach (var sub in Directory.GetDirectories(dirPath, "*", readable))
            {
                var subFolder = CreateFolderTree(sub);
                // Subfolders with no matching files anywhere below them are left out of the tree.
                if (subFolder.Files.Count > 0 || subFolder.SubFolders.Count > 0)
                    folder.SubFolders.Add(subFolder);
            }

            return folder;
        }

        /// <summary>
        /// Searches depth-first, removes the first list entry List.Remove matches with the target,
        /// and stops there. Returns false if no list in the tree holds it.
        /// </summary>
        private bool RemoveFolder(List<LibraryFolder> folders, LibraryFolder target)
        {
            if (folders.Remove(target)) return true;
            foreach (var f in folders)
            {
                if (RemoveFolder(f.SubFolders, target)) return true;
            }
            return false;
        }

        // ==================================================================
        // Project file: New / Save / Save As / Open / Recent + dirty tracking
        // ==================================================================
        private bool ConfirmSaveIfDirty()
        {
            // A clean project needs no prompt, and the caller may go on.
            if (!_dirty) return true;
            var r = MessageBox.Show("Save changes to this project?", "EVDELOR",
                                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) return false;
            // Choosing Yes on a project that has no file path yet opens the Save dialog.
            // Cancelling that dialog makes SaveProject return false, which stops the caller.
            if (r == MessageBoxResult.Yes) return SaveProject(string.IsNullOrEmpty(_projectFilePath));
            return true; // No -> continue without saving
        }

        private bool SaveProject(bool forceDialog)
        {
            try
            {
                ProjectStore.EnsureFolders();
                string? path = _projectFilePath;
                // The dialog is shown for Save As, or when the project has never been saved;
                // otherwise the stored path is overwritten.
                if (forceDialog || string.IsNullOrEmpty(path))
                {
                    var dlg = new SaveFileDialog
                    {
                        Title = "Save Project",
                        Filter = "EVDELOR Project (*.evdelor)|*.evdelor|JSON (*.json)|*.json",
                        DefaultExt = ".evdelor",
                        FileName = project.Name,
                        InitialDirectory = ProjectStore.ProjectsFolder
                    };
                    if (dlg.ShowDialog() != true) return false;
                    path = dlg.FileName;
                }
                // Plug-in states are captured just before serializing, so the file holds each
                // loaded VST3's current settings.
                CaptureVstStates();
                string? projectDir = Path.GetDirectoryName(path);
                // SerializeForDisk is given the directory the project is saved into. The path is
                // not null here, since it came from the stored path or the dialog.
                File.WriteAllText(path!, ProjectStore.SerializeForDisk(project, projectDir));
                _projectFilePath = path;
                // The project takes its name from the file name, so Save As also renames it.
                project.Name = Path.GetFileNameWithoutExtension(path);
                _dirty = false;
                Title = ProductTitle;
                // A successful save supersedes any autosave.
                try { if (File.Exists(ProjectStore.AutosaveFile)) File.Delete(ProjectStore.AutosaveFile); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save error: " + ex.Message, "EVDELOR", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void CaptureVstStates()
        {
            // Each loaded VST3 hands over its current state, which PluginHost.LoadAsync gives back
            // when the project is opened again. A plug-in that is not loaded keeps the state it has.
            foreach (var state in project.Tracks.SelectMany(t => t.Plugins).Concat(project.MasterPlugins))
            {
                // States that are not VST3, and VST3 states with no live wrapper in the engine,
                // are skipped.
                if (!state.IsVst3 || !audioEngine.TryGetVstPlugin(state, out var wrapper) || wrapper == null) continue;
                var data = AudioEngine.TryGetState(wrapper);
                if (data != null) state.StateData = data;
            }
        }

        private void DestroyVstInstance(PluginState state)
        {
            // The open editor window is disposed before the wrapper and engine entries are let go.
            if (_openVstEditors.Remove(state, out var editor)) editor.Dispose();
            _vstWrappers.Remove(state);
            // Unpinned first, so the host lets the instance go; retiring disposes it a little later.
            audioEngine.UnpinVst(state);
            audioEngine.RetireVst(state);
        }

        private void NewProject_Click(object sender, RoutedEventArgs e)
        {
            // Answering Cancel to the save prompt, or cancelling the save dialog, leaves the
            // current project untouched.
            if (!ConfirmSaveIfDirty()) return;
            audioEngine.Stop();
            // Undo history belongs to the old project and is cleared, so undo cannot bring it
            // back.
            _undoStack.Clear(); _redoStack.Clear();
            activeClipId = null; activeClipBorder = null; selectedMidiClipId = null;
            selectedClipIds.Clear(); selectedTrackId = null;
            _loopStartBar = 0; _loopEndBar = 0; _showPluginEditor = false;
            // The keys are copied first because DestroyVstInstance removes each entry from
            // _vstWrappers while the loop runs.
            foreach (var ps in _vstWrappers.Keys.ToList()) DestroyVstInstance(ps);
            CreateDefaultProject();
            // The default project has an empty library; the global one is loaded back, as Open does.
            LoadGlobalLibrary();
            BpmTextBox.Text = project.TempoBpm.ToString("0.0");
            selectedTrackId = project.Tracks.FirstOrDefault()?.Id;
            // The new project has no file yet, so the next Save asks for a path.
            _projectFilePath = null; _dirty = false;
            DrawTimeline(); DrawMixer(); UpdateBottomPanel();
            Focus();
        }

        private void ExportWav_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens in the Rendered folder, which EnsureReady creates if it is missing.
            AppPaths.EnsureReady();
            var dlg = new SaveFileDialog
            {
                Title = "Export WAV",
                Filter = "WAV Audio (*.wav)|*.wav",
                DefaultExt = ".wav",
                FileName = project.Name,
                InitialDirectory = RenderedFolder
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // On failure a warning box is shown and no toast appears.
                audioEngine.ExportToWav(project, dlg.FileName);
                ShowToast("Exported " + Path.GetFileName(dlg.FileName));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export error: " + ex.Message, "EVDELOR", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Undo snapshots leave out the global library and favorites; they
        // are put back after serializing.
        private string UndoSnapshot()
        {
            // Replacing the lists rather than clearing them leaves the live library objects
            // untouched. The finally block puts them back even when Serialize throws.
            var savedFolders = project.LibraryFolders; var savedFavorites = project.Favorites;
            project.LibraryFolders = new List<LibraryFolder>();
            project.Favorites = new List<string>();
            try { return JsonSerializer.Serialize(project); }
            finally { project.LibraryFolders = savedFolders; project.Favorites = savedFavorites; }
        }

        private void PushUndo()
        {
            try
            {
                // Any call marks the project as changed, even if serializing then fails.
                _dirty = true;
                _undoStack.Add(UndoSnapshot());
                // The history is capped at MaxUndo entries; once it is full, the oldest snapshot
                // is dropped.
                if (_undoStack.Count > MaxUndo) _undoStack.RemoveAt(0);
                // A new edit ends the redo branch.
                _redoStack.Clear();
            }
            catch { }
        }

        private void Undo()
        {
            if (_undoStack.Count == 0) return;
            try
            {
                // The current state is saved to the redo list before the last undo snapshot is
                // applied, so Redo can return to it.
                _redoStack.Add(UndoSnapshot());
                if (_redoStack.Count > MaxUndo) _redoStack.RemoveAt(0);
                string json = _undoStack[_undoStack.Count - 1];
                _undoStack.RemoveAt(_undoStack.Count - 1);
                RestoreFromJson(json);
            }
            catch { }
        }

        private void Redo()
        {
            if (_redoStack.Count == 0) return;
            try
            {
                // Mirrors Undo: the current state goes onto the undo list, then the newest redo
                // snapshot is applied.
                _undoStack.Add(UndoSnapshot());
                if (_undoStack.Count > MaxUndo) _undoStack.RemoveAt(0);
                string json = _redoStack[_redoStack.Count - 1];
                _redoStack.RemoveAt(_redoStack.Count - 1);
                RestoreFromJson(json);
            }
            catch { }
        }

        private void RestoreFromJson(string json)
        {
            var loaded = JsonSerializer.Deserialize<PlaylistProject>(json);
            if (loaded == null) return;
            bool wasPlaying = audioEngine.IsPlaying;
            // Playback is stopped while the project object is swapped and restarted afterwards, so
            // the engine is rebuilt from the restored project.
            if (wasPlaying) audioEngine.Stop();
            string? prevMidiClipId = selectedMidiClipId;
            var libFolders = project.LibraryFolders; var libFav = project.Favorites;
            project = loaded;
            // The global library and favorites stay as they are now, since snapshots hold them
            // empty.
            project.LibraryFolders = libFolders ?? new List<LibraryFolder>();
            project.Favorites = libFav ?? new List<string>();
            // Plugins and MidiNotes lists that come back null are replaced with empty ones, so
            // later code can enumerate them.
            foreach (var track in project.Tracks) { if (track.Plugins == null) track.Plugins = new List<PluginState>(); }
            foreach (var clip in project.Clips) { if (clip.MidiNotes == null) clip.MidiNotes = new List<MidiNote>(); }
            activeClipId = null; activeClipBorder = null; selectedClipIds.Clear(); _showPluginEditor = false; _isMasterPluginEditor = false;
            // The track selection survives if that track still exists in the restored project;
            // otherwise it falls to the first track, or to null.
            if (!project.Tracks.Any(t => t.Id == selectedTrackId)) selectedTrackId = project.Tracks.FirstOrDefault()?.Id;
            // The MIDI clip stays open in the editor only if a MIDI clip with the same id exists
            // after the restore.
            selectedMidiClipId = (prevMidiClipId != null && project.Clips.Any(c => c.Id == prevMidiClipId && c.IsMidi)) ? prevMidiClipId : null;
            BpmTextBox.Text = project.TempoBpm.ToString("0.0");
            DrawTimeline(); DrawMixer(); UpdateBottomPanel();
            if (wasPlaying) StartPlayback();
            Focus();
        }

        private void ToggleLeftPanel_Click(object sender, RoutedEventArgs e)
        {
            _leftPanelCollapsed = !_leftPanelCollapsed;
            // Collapsing swaps the column to its narrow width and shows the collapsed strip in
            // place of the panel content; expanding does the reverse.
            if (_leftPanelCollapsed)
            {
                LeftPanelColumn.Width = new GridLength(PanelCollapsedWidth);
                LeftPanelContent.Visibility = Visibility.Collapsed;
                LeftPanelCollapsed.Visibility = Visibility.Visible;
            }
            else
            {
                LeftPanelColumn.Width = new GridLength(LeftPanelExpandedWidth);
                LeftPanelContent.Visibility = Visibility.Visible;
                LeftPanelCollapsed.Visibility = Visibility.Collapsed;
            }
            Focus();
        }

        private void BottomSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click on the splitter resets the bottom panel to 260 pixels.
            BottomRow.Height = new GridLength(260);
            e.Handled = true;
        }

        private void TimelineScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skipped before the window has loaded or the grid exists, because DrawTimeline needs
            // them.
            if (TimelineGrid == null || !IsLoaded) return;
            // The grid is at least 400 pixels tall and at least as tall as the viewport. It is
            // redrawn only when that target differs from its current height by more than half a
            // pixel, so resizing does not redraw on every event.
            double contentH = Math.Max(400, project.Tracks.Count * TrackHeight);
            double viewportH = Math.Max(100, e.NewSize.Height);
            if (Math.Abs(TimelineGrid.Height - Math.Max(contentH, viewportH)) > 0.5)
                DrawTimeline();
        }

        private void TimelineScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The ruler and loop strip sit outside the scroll viewer. They are shifted by the
            // negative horizontal offset so they stay lined up with the bars below.
            if (RulerTranslate != null) RulerTranslate.X = -TimelineScroll.HorizontalOffset;
            if (LoopTranslate != null) LoopTranslate.X = -TimelineScroll.HorizontalOffset;
        }

        private void TimelineScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl plus the wheel zooms; without Ctrl the event is left to the scroll viewer.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                ZoomAtMouse(e);
                e.Handled = true;
            }
        }

        private void Ruler_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                ZoomAtMouse(e);
                e.Handled = true;
            }
            else if (TimelineScroll != null)
            {
                // Without Ctrl, the wheel over the ruler scrolls the tracks vertically at half
                // speed. One notch up (Delta 120) moves the view 60 pixels up, clamped between 0
                // and ScrollableHeight.
                double delta = -e.Delta * 0.5;
                double newOffset = Math.Max(0, Math.Min(TimelineScroll.ScrollableHeight, TimelineScroll.VerticalOffset + delta));
                TimelineScroll.ScrollToVerticalOffset(newOffset);
                e.Handled = true;
            }
        }

        private void ZoomAtMouse(MouseWheelEventArgs e)
        {
            if (e.Delta == 0 || TimelineScroll == null) return;
            // Bar under the cursor must stay roughly under the cursor after zooming.
            Point mouse = e.GetPosition(TimelineScroll);
            double screenX = Math.Max(0, mouse.X);
            double oldBarWidth = BarWidth;
            // Converts the cursor position to a bar number counted from 1, taking in the scroll
            // offset and the track header width.
            double barAtMouse = ((screenX + TimelineScroll.HorizontalOffset - HeaderWidth) / oldBarWidth) + 1.0;
            // Each 120-unit notch scales the zoom by 1.2. One notch up gives 1.2, one notch down
            // gives about 0.833, and two notches up give 1.44. The result is clamped to MinZoom
            // and MaxZoom.
            double factor = Math.Pow(1.2, e.Delta / 120.0);
            double newZoom = Math.Clamp(_zoomLevel * factor, MinZoom, MaxZoom);
            // At a zoom limit the level does not change, so there is no redraw and no scroll.
            if (Math.Abs(newZoom - _zoomLevel) < 0.0001) return;
            _zoomLevel = newZoom;
            DrawTimeline();
            // When the cursor is over the track header (bar below 1), the scroll position is left
            // alone. Otherwise the offset is set so the same bar lands at the same screen x, with
            // BarWidth read again after the redraw.
            if (barAtMouse >= 1.0)
            {
                double newOffset = HeaderWidth + (barAtMouse - 1.0) * BarWidth - screenX;
                if (newOffset < 0) newOffset = 0;
                TimelineScroll.ScrollToHorizontalOffset(newOffset);
            }
        }

        private void GenerateBuiltInPiano()
        {
            // Samples are kept in a PianoSamples folder next to the executable. Files that already
            // exist are kept and not rewritten.
            string fPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "PianoSamples");
            if (!System.IO.Directory.Exists(fPath)) System.IO.Directory.CreateDirectory(fPath);
            string[] notes = new[] { "C4", "D4", "E4", "F4", "G4", "A4", "B4", "C5" };
            int[] midiNotes = new[] { 60, 62, 64, 65, 67, 69, 71, 72 };
            bool wasGenerated = false;
            for (int j = 0; j < midiNotes.Length; j++) {
                string wPath = System.IO.Path.Combine(fPath, "Piano_" + notes[j] + ".wav");
                if (!System.IO.File.Exists(wPath)) {
                    wasGenerated = true;
                    int sampleRate = 44100;
                    // Equal-tempered pitch from the MIDI note number, with note 69 at 440 Hz. Note
                    // 60 gives 440 * 2^(-9/12) ≈ 261.6 Hz.
                    double freq = 440.0 * Math.Pow(2, (midiNotes[j] - 69) / 12.0);
                    int durationSamples = sampleRate * 2;
                    // Two seconds of interleaved stereo: each frame writes the same value to the
                    // left index and the right index.
                    float[] samples = new float[durationSamples * 2];
                    for (int k = 0; k < durationSamples; k++) {
                        double time = (double)k / sampleRate;
                        double envelope = Math.Exp(-time * 3.0); // decay
                        // A fundamental plus the second and third harmonics (0.5, 0.2, 0.1), with
                        // a decay of e^(-3t) and an overall gain of 0.3. This keeps the peak at or
                        // below 0.24.
                        float val = (float)((Math.Sin(2 * Math.PI * freq * time) * 0.5 + Math.Sin(2 * Math.PI * freq * 2 * time) * 0.2 + Math.Sin(2 * Math.PI * freq * 3 * time) * 0.1) * envelope * 0.3);
                        samples[k * 2] = val;
                        samples[k * 2 + 1] = val;
                    }
                    // The float samples are written through a 16-bit stereo WaveFormat at 44.1
                    // kHz.
                    using (var w = new NAudio.Wave.WaveFileWriter(wPath, new NAudio.Wave.WaveFormat(sampleRate, 16, 2))) w.WriteSamples(samples, 0, samples.Length);
                }
            }
            if (wasGenerated || project.LibraryFolders.All(f => f.Name != "Built-in Piano")) {
                // The library entry is added only when no folder named "Built-in Piano" is listed.
                // It is saved to the global library right away.
                if (project.LibraryFolders.All(f => f.Name != "Built-in Piano")) {
                    var folder = new LibraryFolder { Name = "Built-in Piano", Path = fPath };
                    foreach (var n in notes) folder.Files.Add(new LibraryFile { Name = "Piano " + n, FilePath = System.IO.Path.Combine(fPath, "Piano_" + n + ".wav") });
                    project.LibraryFolders.Add(folder);
                    SaveGlobalLibrary();
                }
            }
        }

        private void GenerateDrumSamples()
        {
            string dPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "DrumSamples");
            if (!System.IO.Directory.Exists(dPath)) System.IO.Directory.CreateDirectory(dPath);

            string[] subDirs = { "808s", "Kicks", "Snares", "Claps", "Hi-Hats" };
            foreach (var sub in subDirs) {
                string p = System.IO.Path.Combine(dPath, sub);
                if (!System.IO.Directory.Exists(p)) System.IO.Directory.CreateDirectory(p);
            }

            bool wasGenerated = false;
            int sampleRate = 44100;
            // The noise generator is not seeded, so each newly generated snare, clap or hi-hat
            // file gets different noise.
            Random random = new Random();

            // 1. Kicks (Deep acoustic/punchy kicks)
            for (int i = 1; i <= 5; i++) {
                string wPath = System.IO.Path.Combine(dPath, "Kicks", $"Kick_{i}.wav");
                if (!System.IO.File.Exists(wPath)) {
                    wasGenerated = true;
                    // The buffer holds one second of interleaved stereo (sampleRate * 2 floats),
                    // and the loop fills all sampleRate frames.
                    float[] samples = new float[sampleRate * 2];
                    // Kick i ends at 40 + 5i Hz (45 to 65 Hz) and starts 100 Hz higher, with the
                    // extra pitch decaying at e^(-30t). The amplitude decays faster for higher i.
                    double freqStart = 40 + (i * 5);
                    double decay = 5 + (i * 2);
                    for (int k = 0; k < sampleRate; k++) {
                        double time = (double)k / sampleRate;
                        double frequency = freqStart + 100.0 * Math.Exp(-time * 30); // Pitch drop
                        double envelope = Math.Exp(-time * decay);
                        double val = (Math.Sin(2 * Math.PI * frequency * time) * envelope);
                        samples[k * 2] = (float)val;
                        samples[k * 2 + 1] = (float)val;
                    }
                    using (var w = new NAudio.Wave.WaveFileWriter(wPath, new NAudio.Wave.WaveFormat(sampleRate, 16, 2))) w.WriteSamples(samples, 0, samples.Length);
                }
            }

            // 2. 808s (Punchy deep 808 Bass)
            for (int i = 1; i <= 5; i++) {
                string wPath = System.IO.Path.Combine(dPath, "808s", $"808_Bass_{i}.wav");
                if (!System.IO.File.Exists(wPath)) {
                    wasGenerated = true;
                    float[] samples = new float[sampleRate * 4]; // 2 seconds stereo
                    double freqStart = 35 + (i * 4);
                    double decay = 1.0 + (i * 0.5);
                    // Saturation grows with i (3 to 7) and is pushed through tanh, which keeps the
                    // signal within ±1 before the 0.8 gain.
                    double saturation = 2.0 + (i * 1.0);
                    for (int k = 0; k < sampleRate * 2; k++) {
                        double time = (double)k / sampleRate;
                        // Deep Pitch Drop for 808
                        double frequency = freqStart + 80.0 * Math.Exp(-time * 20);
                        double envelope = Math.Exp(-time * decay);
                        double rawVal = Math.Sin(2 * Math.PI * frequency * time) * envelope;
                        // Apply distortion/tanh saturation for punchy 808 sound
                        double val = Math.Tanh(rawVal * saturation);
                        samples[k * 2] = (float)val * 0.8f;
                        samples[k * 2 + 1] = (float)val * 0.8f;
                    }
                    using (var w = new NAudio.Wave.WaveFileWriter(wPath, new NAudio.Wave.WaveFormat(sampleRate, 16, 2))) w.WriteSamples(samples, 0, samples.Length);
                }
            }

            // 3. Snares (Crisp acoustic snares)
            for (int i = 1; i <= 5; i++) {
                string wPath = System.IO.Path.Combine(dPath, "Snares", $"Snare_{i}.wav");
                if (!System.IO.File.Exists(wPath)) {
                    wasGenerated = true;
                    // The buffer is one second long, but only the first half second is filled; the
                    // rest stays silent.
                    float[] samples = new float[sampleRate * 2];
                    // A sine body at 150 + 15i Hz is mixed with white noise, both under a decay
                    // that gets faster as i grows.
                    double body = 150 + (i * 15);
                    double snap = 15 + (i * 5);
                    for (int k = 0; k < sampleRate / 2; k++) {
                        double time = (double)k / sampleRate;
                        double envelope = Math.Exp(-time * snap);
                        double tone = Math.Sin(2 * Math.PI * body * time) * 0.4;
                        double noise = (random.NextDouble() * 2.0 - 1.0) * 0.6;
                        double val = (tone + noise) * envelope;
                        samples[k * 2] = (float)val;
                        samples[k * 2 + 1] = (float)val;
                    }
                    using (var w = new NAudio.Wave.WaveFileWriter(wPath, new NAudio.Wave.WaveFormat(sampleRate, 16, 2))) w.WriteSamples(samples, 0, samples.Length);
                }
            }

            // 4. Claps (Multi-tap clap with reverb decay)
            for (int i = 1; i <= 5; i++) {
                string wPath = System.IO.Path.Combine(dPath, "Claps", $"Clap_{i}.wav");
                if (!System.IO.File.Exists(wPath)) {
                    wasGenerated = true;
                    float[] samples = new float[sampleRate * 2];
                    // Three short noise bursts each restart an e^(-80t) decay at multiples of the
                    // spacing, followed by a slower e^(-15t) tail. For i = 1 the bursts are 7 ms
                    // apart.
                    double spacing = 0.005 + (i * 0.002);
                    for (int k = 0; k < sampleRate / 2; k++) {
                        double time = (double)k / sampleRate;
                        double envelope = 0;
                        if (time < spacing) envelope = Math.Exp(-time * 80);
                        else if (time < spacing * 2) envelope = Math.Exp(-(time - spacing) * 80);
                        else if (time < spacing * 3) envelope = Math.Exp(-(time - spacing * 2) * 80);
                        else envelope = Math.Exp(-(time - spacing * 3) * 15);

                        double noise = (random.NextDouble() * 2.0 - 1.0) * envelope;
                        samples[k * 2] = (float)noise * 0.7f;
                        samples[k * 2 + 1] = (float)noise * 0.7f;
                    }
                    using (var w = new NAudio.Wave.WaveFileWriter(wPath, new NAudio.Wave.WaveFormat(sampleRate, 16, 2))) w.WriteSamples(samples, 0, samples.Length);
                }
            }

            // 5. Hi-Hats (Closed/Open style)
            for (int i = 1; i <= 5; i++) {
                string wPath = System.IO.Path.Combine(dPath, "Hi-Hats", $"HiHat_{i}.wav");
                if (!System.IO.File.Exists(wPath)) {
                    wasGenerated = true;
                    float[] samples = new float[sampleRate * 2];
                    double decay = 30 + (i * 15);
                    double previous = 0;
                    // A quarter second is filled. Subtracting the previous noise value from the
                    // current one gives a crude high-pass that keeps only the bright part of the
                    // noise.
                    for (int k = 0; k < sampleRate / 4; k++) {
                        double time = (double)k / sampleRate;
                        double envelope = Math.Exp(-time * decay);
                        // High pass noise approximation
                        double rand = random.NextDouble() * 2.0 - 1.0;
                        double val = (rand - previous) * envelope * 0.5;
                        previous = rand;
                        samples[k * 2] = (float)val;
                        samples[k * 2 + 1] = (float)val;
                    }
                    using (var w = new NAudio.Wave.WaveFileWriter(wPath, new NAudio.Wave.WaveFormat(sampleRate, 16, 2))) w.WriteSamples(samples, 0, samples.Length);
                }
            }

            // The drum kit entry is rebuilt from scratch whenever any file was generated or the
            // entry is missing. Any old entry with the same name is removed first.
            if (wasGenerated || project.LibraryFolders.All(f => f.Name != "Drum Kit (808)")) {
                var existing = project.LibraryFolders.FirstOrDefault(f => f.Name == "Drum Kit (808)");
                if (existing != null) project.LibraryFolders.Remove(existing);

                var folder = new LibraryFolder { Name = "Drum Kit (808)", Path = dPath };
                foreach (var sub in subDirs) {
                    var subFolder = new LibraryFolder { Name = sub, Path = System.IO.Path.Combine(dPath, sub) };
                    // Each subfolder lists every .wav file on disk in it, so files placed there by
                    // hand show up too.
                    foreach (var file in System.IO.Directory.GetFiles(subFolder.Path, "*.wav")) {
                        subFolder.Files.Add(new LibraryFile { Name = System.IO.Path.GetFileNameWithoutExtension(file), FilePath = file });
                    }
                    folder.SubFolders.Add(subFolder);
                }
                project.LibraryFolders.Add(folder);
                SaveGlobalLibrary();
            }
        }
    }
}
