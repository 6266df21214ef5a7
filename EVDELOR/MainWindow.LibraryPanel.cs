/*
 * Builds the library sidebar from the project's favorites and folder tree, turns library and
 * imported MIDI files into timeline clips, and handles left-button work on the tracks canvas.
 * Every library change saves the global library and then calls RefreshLibraryUI, which rebuilds
 * both panels from scratch rather than patching them. A press on a library file stores its path in
 * _lastUsedAudioSourcePath, and the pencil tool on the canvas places that stored file. A canvas
 * press that no other case claims starts a gesture that relies on mouse capture: press, then move
 * (marquee drawing), then release (selection or seek). Clip creation updates the shared selection
 * ids before the timeline is redrawn.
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
using System.Windows.Shapes;

namespace EVDELOR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the favorites list, and then either the folder tree or a flat list of search
        /// hits, depending on _lastSearchQuery. Any folder the user had expanded is collapsed
        /// again, because every folder view is rebuilt with its content hidden.
        /// </summary>
        private void RefreshLibraryUI()
        {
            // Both panels are emptied first, so calling this again never leaves duplicate rows.
            LibraryPanel.Children.Clear();
            FavoritesPanel.Children.Clear();

            // populate favorites
            if (project.Favorites.Count > 0)
            {
                // The loop runs over a copy of the list, so a missing file can be removed from
                // Favorites inside the loop without breaking the enumeration.
                foreach (var filePath in project.Favorites.ToList())
                {
                    // cheking if the file exists
                    if (!File.Exists(filePath))
                    {
                        // A favorite whose file no longer exists on disk is removed from the
                        // project and gets no row.
                        project.Favorites.Remove(filePath);
                        continue;
                    }

                    // create file from path
                    var virtualFile = new LibraryFile
                    {
                        Name = System.IO.Path.GetFileNameWithoutExtension(filePath),
                        FilePath = filePath
                    };

                    // Favorites are stored as bare paths, so a LibraryFile is built on the spot,
                    // named after the file name without its extension.
                    FavoritesPanel.Children.Add(CreateFileUI(virtualFile, isFavoriteView: true));
                }
            }
            else
            {
                // The placeholder appears only when Favorites was empty before the loop. If every
                // favorite was removed as missing, the panel stays blank.
                FavoritesPanel.Children.Add(new TextBlock
                {
                    Text = "Empty...",
                    Foreground = (Brush)Application.Current.Resources["TextSecondary"],
                    FontSize = 10,
                    Margin = new Thickness(5)
                });
            }

            // filter library
            string filter = _lastSearchQuery.Trim().ToLower();

            // An empty or whitespace-only query shows the folder tree. Any other query flattens
            // every folder into one list of matching files.
            if (!string.IsNullOrEmpty(filter))
            {
                // looking for files
                var allFiles = GetAllFiles(project.LibraryFolders);
                // The match is case-insensitive and checks the display name only, not the path.
                // For example, the query " Kick " becomes "kick" and matches a file named
                // "BigKick".
                var filtered = allFiles.Where(f => f.Name.ToLower().Contains(filter)).ToList();

                if (filtered.Count == 0)
                {
                    LibraryPanel.Children.Add(new TextBlock { Text = "Nothing found", Foreground = (Brush)Application.Current.Resources["TextSecondary"], Margin = new Thickness(5) });
                    // Returning early here is safe, because the favorites panel has already been
                    // filled.
                    return;
                }

                foreach (var file in filtered)
                {
                    // Search hits are shown as plain library rows with the "Add to Favorites"
                    // menu, even when a file is already a favorite.
                    LibraryPanel.Children.Add(CreateFileUI(file, isFavoriteView: false));
                }
            }
            else
            {
                foreach (var folder in project.LibraryFolders)
                {
                    LibraryPanel.Children.Add(CreateFolderUI(folder));
                }
            }
        }

        // recursive file search
        private List<LibraryFile> GetAllFiles(List<LibraryFolder> folders)
        {
            // Walks depth first: each folder's own files come before the files of its subfolders.
            // That order is the order of the search results.
            var list = new List<LibraryFile>();
            foreach (var f in folders)
            {
                list.AddRange(f.Files);
                list.AddRange(GetAllFiles(f.SubFolders));
            }
            return list;
        }

        // working with Folder UI
        private UIElement CreateFolderUI(LibraryFolder folder)
        {
            // The wrapper stacks a header row above a collapsible content panel. Subfolders nest
            // inside the content panel, so each level is indented by the content margin of 10.
            StackPanel wrapper = new StackPanel { Margin = new Thickness(0, 0, 0, 5) };

            // header grid
            Grid header = new Grid();
            // The name column takes the remaining width, and the menu button keeps its own size at
            // the right.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // block of header
            Border headerBorder = new Border
            {
                Background = (Brush)Application.Current.Resources["ControlBackground"],
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Cursor = Cursors.Hand
            };

            StackPanel nameStack = new StackPanel { Orientation = Orientation.Horizontal };
            nameStack.Children.Add(new TextBlock { Text = "📁 ", Foreground = (Brush)Application.Current.Resources["TextPrimary"], FontSize = 12 });
            nameStack.Children.Add(new TextBlock
            {
                Text = folder.Name,
                Foreground = (Brush)Application.Current.Resources["TextPrimary"],
                FontWeight = FontWeights.Bold,
                FontSize = 11
            });
            headerBorder.Child = nameStack;

            // Creating context menu button (....) for folder
            Button folderMenuBtn = new Button
            {
                Content = "⋮",
                Background = Brushes.Transparent,
                Foreground = (Brush)Application.Current.Resources["TextSecondary"],
                BorderThickness = new Thickness(0),
                FontSize = 16,
                Padding = new Thickness(5, 0, 5, 0),
                Cursor = Cursors.Hand
            };

            // context menu for folder
            ContextMenu folderContextMenu = new ContextMenu
            {
                Background = (Brush)Application.Current.Resources["ControlBackground"],
                Foreground = (Brush)Application.Current.Resources["TextPrimary"]
            };
            // The menu hangs on the button's ContextMenu property, so WPF opens it on a
            // right-click of the button.
            folderMenuBtn.ContextMenu = folderContextMenu;

            // RENAME usign dialog
            MenuItem renameItem = new MenuItem { Header = "Rename" };
            // The handler captures this folder object, so a rename changes that exact object
            // inside project.LibraryFolders. An empty or whitespace-only answer leaves the name
            // unchanged. Otherwise the trimmed text is stored, saved, and shown.
            renameItem.Click += (s, e) => {
                string newName = ShowInputDialog("New Name", folder.Name);
                if (!string.IsNullOrWhiteSpace(newName))
                {
                    folder.Name = newName.Trim();
                    SaveGlobalLibrary();
                    RefreshLibraryUI();
                }
            };

            // DELETE
            MenuItem deleteItem = new MenuItem { Header = "Delete" };
            // The folder is removed only after the user confirms with Yes. Save runs before
            // refresh, so the rebuilt tree matches what was persisted.
            deleteItem.Click += (s, e) => {
                if (MessageBox.Show($"Delete folder {folder.Name}?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // The whole root list is passed, not the folder's parent, so RemoveFolder
                    // receives the full tree along with the folder to remove.
                    RemoveFolder(project.LibraryFolders, folder);
                    SaveGlobalLibrary();
                    RefreshLibraryUI();
                }
            };

            folderContextMenu.Items.Add(renameItem);
            folderContextMenu.Items.Add(deleteItem);

            // prevent event conflict when clicking with button
            folderMenuBtn.PreviewMouseLeftButtonDown += (s, e) => { e.Handled = true; };


            // operate collapsing using header border
            Grid.SetColumn(headerBorder, 0);
            // The header border fills column 0 and the menu button sits in column 1. They are
            // siblings, so a press on the button never reaches the border's collapse handler.
            Grid.SetColumn(folderMenuBtn, 1);
            header.Children.Add(headerBorder);
            header.Children.Add(folderMenuBtn);

            // content of folder
            StackPanel content = new StackPanel { Margin = new Thickness(10, 0, 0, 0), Visibility = Visibility.Collapsed };

            // collapse only using border
            headerBorder.MouseLeftButtonDown += (s, ev) =>
            {
                // Each press on the header toggles between Visible and Collapsed. Content starts
                // Collapsed, so the first press opens the folder.
                content.Visibility = content.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            };

            // The whole subtree is built eagerly through recursion, even while it is collapsed.
            // Files come before subfolders.
            foreach (var file in folder.Files)
                content.Children.Add(CreateFileUI(file, false));

            foreach (var sub in folder.SubFolders)
                content.Children.Add(CreateFolderUI(sub));

            wrapper.Children.Add(header);
            wrapper.Children.Add(content);

            return wrapper;
        }

        /// <summary>
        /// Builds one file row. isFavoriteView decides whether the menu offers Add to Favorites or
        /// Remove. The name text handles preview, double-click add, and drag start.
        /// </summary>
        private UIElement CreateFileUI(LibraryFile file, bool isFavoriteView)
        {
            Grid grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); 
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   

            // The .mid check ignores case, so "Song.MID" also gets the MIDI icon. Any other
            // extension counts as audio.
            string icon = file.FilePath.EndsWith(".mid", StringComparison.OrdinalIgnoreCase) ? "🎹 " : "🎵 ";

            // filename
            var fileText = new TextBlock
            {
                Text = icon + file.Name,
                Foreground = (Brush)Application.Current.Resources["TextSecondary"],
                FontSize = 11,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = file
            };

            // On a double-click, WPF raises this handler first with ClickCount 1 and then with
            // ClickCount 2. An audio file therefore starts its preview on the first press and is
            // added to the timeline on the second. MIDI files are never previewed.
            fileText.MouseLeftButtonDown += (s, ev) =>
            {
                // Every press records the path, even for MIDI files. The pencil tool on the tracks
                // canvas later places whatever path was stored last.
                _lastUsedAudioSourcePath = file.FilePath;

                if (ev.ClickCount == 2)
                {
                    AddLibraryFileToTimeline(file);
                    ev.Handled = true;
                }
                else if (ev.ClickCount == 1 && !file.FilePath.EndsWith(".mid", StringComparison.OrdinalIgnoreCase))
                {
                    audioEngine.PreviewAudioFile(file.FilePath);
                }
            };

            // The drag handler reads the file back from the TextBlock's Tag, which is why Tag is
            // set to the file above.
            fileText.MouseMove += FileText_MouseMove;
            fileText.MouseEnter += (s, ev) => fileText.Foreground = (Brush)Application.Current.Resources["TextPrimary"];
            fileText.MouseLeave += (s, ev) => fileText.Foreground = (Brush)Application.Current.Resources["TextSecondary"];

            // Kontextové menu button
            Button fileMenuBtn = new Button
            {
                Content = "⋮",
                Background = Brushes.Transparent,
                Foreground = (Brush)Application.Current.Resources["TextSecondary"],
                BorderThickness = new Thickness(0),
                FontSize = 14,
                Padding = new Thickness(5, 0, 5, 0),
                Cursor = Cursors.Hand,
                Tag = file
            };

            // context menu for files
            ContextMenu fileContextMenu = new ContextMenu
            {
                Background = (Brush)Application.Current.Resources["ControlBackground"],
                Foreground = (Brush)Application.Current.Resources["TextPrimary"]
            };
            fileMenuBtn.ContextMenu = fileContextMenu;

            // Library rows offer to add the file to favorites, and favorite rows offer to remove
            // it. Neither view offers both.
            if (!isFavoriteView)
            {
                // Favorites item
                MenuItem favItem = new MenuItem { Header = "Add to Favorites" };
                favItem.Click += (s, e) => {
                    // The Contains check keeps duplicate paths out of Favorites. It compares path
                    // strings exactly, so the same file written with different letter case would
                    // be added twice.
                    if (!project.Favorites.Contains(file.FilePath))
                    {
                        project.Favorites.Add(file.FilePath);
                        SaveGlobalLibrary();
                        RefreshLibraryUI();
                    }
                };
                fileContextMenu.Items.Add(favItem);
            }
            else
            {
                // Remove from Favorites
                MenuItem removeFavItem = new MenuItem { Header = "Remove" };
                // Remove saves and refreshes even if the path was already gone. Favorites are
                // matched by path, not by object.
                removeFavItem.Click += (s, e) => {
                    project.Favorites.Remove(file.FilePath);
                    SaveGlobalLibrary();
                    RefreshLibraryUI();
                };
                fileContextMenu.Items.Add(removeFavItem);
            }

            // prevent conflict with button click
            fileMenuBtn.PreviewMouseLeftButtonDown += (s, e) => { e.Handled = true; };

            Grid.SetColumn(fileText, 0);
            Grid.SetColumn(fileMenuBtn, 1);
            grid.Children.Add(fileText);
            grid.Children.Add(fileMenuBtn);

            return grid;
        }

        /// <summary>
        /// A drag starts only while the left button is held over a file row. The drag carries a
        /// FileDrop with the single path, offered as Copy.
        /// </summary>
        private void FileText_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && sender is TextBlock tb && tb.Tag is LibraryFile file)
            {
                DragDrop.DoDragDrop(tb, new DataObject(DataFormats.FileDrop, new[] { file.FilePath }), DragDropEffects.Copy);
            }
        }

        // midi import
        private void PlaceImportedMidi(string filePath, string name, PlaylistTrack firstTrack, double startBar)
        {
            // A read failure shows a warning and returns before PushUndo, so no undo step is
            // recorded for a failed import.
            List<MidiImport.Part> parts;
            try { parts = MidiImport.Read(filePath); }
            catch (Exception ex) { MessageBox.Show("Couldn't read MIDI:\n" + ex.Message, "MIDI", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // A file with no parts changes nothing, not even the tempo.
            if (parts.Count == 0) return;
            PushUndo();
            // The file's tempo replaces the project tempo only when the timeline has no clips yet,
            // so existing clips are never re-timed by an import.
            if (project.Clips.Count == 0 && parts[0].Tempo > 0)
            {
                project.TempoBpm = parts[0].Tempo;
                BpmTextBox.Text = parts[0].Tempo.ToString("0.0");
            }
            var track = firstTrack;
            // The first part reuses firstTrack. If that track was an audio track, it becomes a
            // MIDI track and its sampler path is cleared.
            if (!track.IsMidi) { track.IsMidi = true; track.SamplerPath = null; }
            for (int i = 0; i < parts.Count; i++)
            {
                if (i > 0)
                {
                    AddNewTrack(isMidi: true);
                    // Every part after the first gets a fresh MIDI track, taken as the last track
                    // in the list right after AddNewTrack.
                    track = project.Tracks[^1];
                    track.Name = parts[i].Name; // each new track is named after its part in the MIDI file
                }
                var notes = parts[i].Notes;
                // The clip length is the end of the latest note, floored at 0.0625 of a bar and
                // not rounded. For example, notes ending at bar 2.3 give a clip of 2.3 bars. All
                // clips from one file share the same startBar, so they stack vertically.
                double barsLen = Math.Max(0.0625, notes.Max(n => n.StartBar + n.LengthBars));
                var clip = new PlaylistClip
                {
                    TrackId = track.Id,
                    Name = parts.Count == 1 ? name : parts[i].Name,   // a single part takes the file name, otherwise the part name
                    IsMidi = true,
                    StartBar = startBar,
                    LengthBars = barsLen,
                    MidiNotes = notes,
                    OriginalBpm = parts[i].Tempo,
                    Warp = false
                };
                project.Clips.Add(clip);
                // Only the first part's clip and track become the selection and the active clip.
                if (i == 0)
                {
                    activeClipId = clip.Id;
                    selectedClipIds.Clear(); selectedClipIds.Add(clip.Id);
                    selectedMidiClipId = clip.Id;
                    selectedTrackId = track.Id;
                }
            }
            DrawTimeline();
            DrawMixer();
            UpdateBottomPanel();
            // The audio graph is rebuilt only while playback runs, so the new clips become audible
            // immediately.
            if (audioEngine.IsPlaying) RebuildAudioGraph();
        }

        // Midi notes from import to engine
        private List<MidiNote> LoadMidiNotesFromFile(string filePath, double projectBpm, out double fileBpm)
        {
            // Merges the notes of every part into one list, and reports the first part's tempo as
            // fileBpm. If MidiImport.Read throws, the result is an empty list and fileBpm is 0.
            var all = new List<MidiNote>();
            fileBpm = 0;
            try
            {
                var parts = MidiImport.Read(filePath);
                if (parts.Count > 0) fileBpm = parts[0].Tempo;
                foreach (var p in parts) all.AddRange(p.Notes);
            }
            catch { }
            return all;
        }

        // The tempo the file itself states, or 0. FileTempo holds the logic, outside the window.
        private static double GetFileBpm(string path) => FileTempo.Read(path);

        /// <summary>
        /// Adds a library file to the selected track, or to the first track when no track is
        /// selected. The clip starts at the playhead, snapped to the grid. A MIDI file becomes a
        /// MIDI clip. An audio file either becomes an audio clip or replaces the sampler sound of a
        /// MIDI track.
        /// </summary>
        private void AddLibraryFileToTimeline(LibraryFile file)
        {
            if (project.Tracks.Count == 0) return;
            var track = project.Tracks.FirstOrDefault(t => t.Id == selectedTrackId) ?? project.Tracks[0];

            // A bar is four beats of 60 / BPM seconds each, so at 120 BPM a bar lasts 2 s.
            double secPerBar = 240.0 / project.TempoBpm;
            double playheadBar = (audioEngine.PositionSeconds / secPerBar) + 1.0;
            // The playhead is converted to a 1-based bar, snapped to SnapStep, and floored at bar
            // 1. For example, 5.3 s at 120 BPM is bar 3.65, which snaps to 3.75 with a step of
            // 0.25.
            double startBar = Math.Max(1, Math.Round(playheadBar / SnapStep) * SnapStep);

            double fileBpm = GetFileBpm(file.FilePath);
            // The file's own tempo is adopted only when the timeline is empty. startBar was
            // computed before this, at the old tempo.
            if (fileBpm > 0 && project.Clips.Count == 0)
            {
                project.TempoBpm = fileBpm;
                BpmTextBox.Text = fileBpm.ToString("0.0");
            }

            if (file.FilePath.EndsWith(".mid", StringComparison.OrdinalIgnoreCase))
            {
                var notes = LoadMidiNotesFromFile(file.FilePath, project.TempoBpm, out double noteBpm);
                // If the MIDI file yields no notes, the method returns before PushUndo, leaving no
                // undo step.
                if (notes.Count == 0) return;
                PushUndo();
                if (!track.IsMidi) { track.IsMidi = true; track.SamplerPath = null; }
                // MIDI clips are rounded up to whole bars, at least 1. Notes ending at bar 2.3
                // give a 3-bar clip.
                double lenBars = Math.Max(1, Math.Ceiling(notes.Max(n => n.StartBar + n.LengthBars)));
                var clip = new PlaylistClip
                {
                    TrackId = track.Id, Name = file.Name, IsMidi = true,
                    StartBar = startBar, LengthBars = lenBars, MidiNotes = notes,
                    OriginalBpm = noteBpm, Warp = false
                };
                project.Clips.Add(clip);

                activeClipId = clip.Id;
                selectedClipIds.Clear(); selectedClipIds.Add(clip.Id);
                selectedMidiClipId = clip.Id;

                DrawTimeline();
                DrawMixer();
                UpdateBottomPanel();
                if (audioEngine.IsPlaying) RebuildAudioGraph();
            }
            else
            {
                // The undo point is taken before the branch, so the sampler swap on a MIDI track
                // can also be undone.
                PushUndo();
                if (track.IsMidi)
                {
                    // new audio file onto a MIDI track => becomes the new sound in the sampler (instrument mode)
                    track.SamplerPath = file.FilePath;
                    track.Instrument = ""; // a synth track becomes a sampler track
                    DrawTimeline();
                    if (audioEngine.IsPlaying) RebuildAudioGraph();
                    return;
                }
                double barsLen = 4.0;
                try
                {
                    using var reader = new NAudio.Wave.AudioFileReader(file.FilePath);
                    // The clip length in bars is the file duration divided by the seconds per bar,
                    // rounded to 2 decimals and floored at a quarter bar. A 10-second file at 120 BPM
                    // gives 5 bars. If the file cannot be opened, the 4-bar default stays. A file
                    // that states its tempo is measured at that tempo, which a warped clip plays at.
                    barsLen = Math.Max(0.25, Math.Round(reader.TotalTime.TotalSeconds / (fileBpm > 0 ? 240.0 / fileBpm : secPerBar), 2));
                }
                catch { }

                // Warp is on only when the file states a tempo. That tempo becomes OriginalBpm.
                // Otherwise the clip is recorded at the current project tempo and plays unwarped.
                var clip = new PlaylistClip
                {
                    TrackId = track.Id, Name = file.Name, SourcePath = file.FilePath,
                    StartBar = startBar, LengthBars = barsLen,
                    OriginalBpm = fileBpm > 0 ? fileBpm : project.TempoBpm,
                    Warp = fileBpm > 0
                };
                project.Clips.Add(clip);

                activeClipId = clip.Id;
                // The audio branch does not change selectedMidiClipId, so the MIDI editor keeps
                // its previous clip.
                selectedClipIds.Clear(); selectedClipIds.Add(clip.Id);

                DrawTimeline();
                if (audioEngine.IsPlaying) RebuildAudioGraph();
            }
        }

        // =============================================================
        // CLEAN EVENTS: MOUSE + SELECT + DRAG + UI + MENU
        // =============================================================

        private void TracksCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // remove focus from textbox
            if (e.Handled) return;

            // Keyboard focus moves off any text box and onto the window before the click is
            // handled.
            System.Windows.Input.Keyboard.ClearFocus();
            this.Focus();

            Point clickPoint = e.GetPosition(TracksCanvas);
            // Rows are TrackHeight tall, so a Y of 2.5 row heights maps to index 2. Clicks below
            // the last track fall through to the marquee code.
            int trackIndex = (int)(clickPoint.Y / TrackHeight);

            // Inside a track, the cases are tried in a fixed order: automation lane, header,
            // pencil placement, then double-click on a MIDI track. A click that none of them
            // claims starts the marquee.
            if (trackIndex >= 0 && trackIndex < project.Tracks.Count)
            {
                PlaylistTrack clickedTrack = project.Tracks[trackIndex];

                // if automation laye is opened, catch the click to add a dot / uproot the dot
                if (clickedTrack.ShowAutomation)
                {
                    // While the automation lane is shown, every click in the track adds an
                    // automation point. This includes clicks on the header area.
                    TracksCanvas_MouseLeftButtonDown_Automation(e, clickedTrack, clickPoint);
                    e.Handled = true;
                    return;
                }

                // Cick to the track header on the left
                if (clickPoint.X < HeaderWidth)
                {
                    // A header click selects the track and leaves master plugin editing. The
                    // bottom panel is refreshed only when the plugin editor is open.
                    selectedTrackId = clickedTrack.Id;
                    _isMasterPluginEditor = false;
                    UpdateTrackHeaderSelection();
                    if (_showPluginEditor) UpdateBottomPanel();
                    e.Handled = true;
                    return;
                }
                // audio placament with pencil tool
                if (_isPencilMode && trackIndex >= 0 && trackIndex < project.Tracks.Count)
                {
                    // The pencil needs a remembered file that still exists. If it has none, the
                    // click falls through to the double-click and marquee cases.
                    if (!string.IsNullOrEmpty(_lastUsedAudioSourcePath) && System.IO.File.Exists(_lastUsedAudioSourcePath))
                    {
                        PushUndo();
                        // The X position becomes a 1-based bar: HeaderWidth is bar 1, and each
                        // BarWidth adds one bar. The bar is snapped to SnapStep and floored at 1.
                        double startBar = Math.Max(1.0, Math.Round(((clickPoint.X - HeaderWidth) / BarWidth + 1.0) / SnapStep) * SnapStep);
                        double secPerBar = 240.0 / project.TempoBpm;
                        double lengthBars = 4.0;

                        try
                        {
                            using var reader = new NAudio.Wave.AudioFileReader(_lastUsedAudioSourcePath);
                            // Unlike library adds, pencil clips are always measured at the project
                            // tempo and never warped. The default of 4 bars remains if the file
                            // cannot be read.
                            lengthBars = Math.Max(0.25, Math.Round(reader.TotalTime.TotalSeconds / secPerBar, 2));
                        }
                        catch { }

                        var clip = new PlaylistClip
                        {
                            TrackId = project.Tracks[trackIndex].Id,
                            Name = System.IO.Path.GetFileName(_lastUsedAudioSourcePath),
                            SourcePath = _lastUsedAudioSourcePath,
                            StartBar = startBar,
                            LengthBars = lengthBars,
                            OriginalBpm = project.TempoBpm,
                            Warp = false
                        };
                        project.Clips.Add(clip);

                        activeClipId = clip.Id;
                        selectedClipIds.Clear(); selectedClipIds.Add(clip.Id);

                        DrawTimeline();
                        if (audioEngine.IsPlaying) RebuildAudioGraph();

                        e.Handled = true;
                        return;
                    }
                }
                // Double-click mouse => create blank clip
                if (e.ClickCount == 2 && project.Tracks[trackIndex].IsMidi)
                {
                    PushUndo();
                    double startBar =
                        Math.Max(1.0, Math.Round(((clickPoint.X - HeaderWidth) / BarWidth + 1.0) / SnapStep) *
                                      SnapStep);

                    var clip = new PlaylistClip
                    {
                        TrackId = project.Tracks[trackIndex].Id,
                        Name = "MIDI Clip",
                        IsMidi = true,
                        StartBar = startBar,
                        LengthBars = 4.0,
                        MidiNotes = new List<MidiNote>()
                    };

                    project.Clips.Add(clip);

                    selectedMidiClipId = clip.Id;
                    activeClipId = clip.Id;
                    selectedClipIds.Clear();
                    selectedClipIds.Add(clip.Id);

                    DrawTimeline();
                    UpdateBottomPanel();
                    e.Handled = true;
                    return;
                }
            }

            // Start enabling the selection frame (Marquee)
            _marqueeStart = clickPoint;
            _isMarqueeActive = false;
            TracksCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void TracksCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Only a gesture that this canvas started and captured, with the left button still
            // held, is tracked.
            if (!TracksCanvas.IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed) return;

            Point cur = e.GetPosition(TracksCanvas);
            double dx = Math.Abs(cur.X - _marqueeStart.X);
            double dy = Math.Abs(cur.Y - _marqueeStart.Y);

            // FINAL BRAKE:
            // We only start Marquee if the mouse moves 5 pixels away.
            // If we just click and the mouse jitters, nothing happens!
            if (!_isMarqueeActive)
            {
                // The threshold applies to each axis on its own, so 6 px of horizontal travel
                // alone is enough to start the marquee.
                if (dx > 5 || dy > 5)
                {
                    _isMarqueeActive = true;

                    // The rectangle ignores hit testing, so it never steals the mouse events that
                    // drive it. Its fill has alpha 40 out of 255, which makes it translucent.
                    _marqueeRect = new Rectangle
                    {
                        Stroke = Brushes.White,
                        StrokeThickness = 1.0,
                        Fill = new SolidColorBrush(Color.FromArgb(40, 123, 72, 255)),
                        IsHitTestVisible = false
                    };
                    TracksCanvas.Children.Add(_marqueeRect);
                }
            }

            if (_isMarqueeActive && _marqueeRect != null)
            {
                double x = Math.Min(_marqueeStart.X, cur.X);
                double y = Math.Min(_marqueeStart.Y, cur.Y);

                Canvas.SetLeft(_marqueeRect, x);
                Canvas.SetTop(_marqueeRect, y);
                // The size is recomputed from the start point on every move, so dragging up or
                // left also works. The top-left corner is the minimum of both points.
                _marqueeRect.Width = dx;
                _marqueeRect.Height = dy;
            }
        }

        private void TracksCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A release without capture belongs to some other element's gesture and is ignored.
            if (!TracksCanvas.IsMouseCaptured) return;
            TracksCanvas.ReleaseMouseCapture();

            Point releasePoint = e.GetPosition(TracksCanvas);

            if (_isMarqueeActive)
            {
                double rectX = Math.Min(_marqueeStart.X, releasePoint.X);
                double rectY = Math.Min(_marqueeStart.Y, releasePoint.Y);
                double w = Math.Abs(releasePoint.X - _marqueeStart.X);
                double h = Math.Abs(releasePoint.Y - _marqueeStart.Y);

                // Holding Ctrl or Shift adds to the existing selection. Without either key, the
                // marquee replaces the selection.
                if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    selectedClipIds.Clear();
                }

                foreach (var clip in project.Clips)
                {
                    int tIdx = project.Tracks.FindIndex(t => t.Id == clip.TrackId);
                    if (tIdx < 0) continue;

                    // Each clip's box matches its drawn position: 10 px below its track's top, and
                    // a fixed 60 px tall. A clip at StartBar 3 with length 2 spans from
                    // HeaderWidth + 2·BarWidth over a width of 2·BarWidth.
                    double cX = HeaderWidth + (clip.StartBar - 1) * BarWidth;
                    double cY = tIdx * TrackHeight + 10;
                    double cW = clip.LengthBars * BarWidth;
                    double cH = 60;

                    // The strict overlap test selects any clip the marquee touches, even partly. A
                    // clip that only shares an edge with the marquee is not selected.
                    if (cX < rectX + w && cX + cW > rectX && cY < rectY + h && cY + cH > rectY)
                    {
                        selectedClipIds.Add(clip.Id);
                    }
                }

                if (_marqueeRect != null) TracksCanvas.Children.Remove(_marqueeRect);
                _marqueeRect = null;
                _isMarqueeActive = false;
                DrawTimeline();
            }
            else
            {
                // Rychlý Click do prázdna = okamžitý Seek + Deselect
                if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    selectedClipIds.Clear();
                    DrawTimeline();
                }
                // A click without a drag always seeks, with or without modifier keys. A marquee
                // release never seeks.
                SeekTo(CalculateSecondsFromX(releasePoint.X));
            }

            e.Handled = true;
        }

        private double CalculateSecondsFromX(double x)
        {
            // x = HeaderWidth is bar 1, the start of the song, and a point over the header counts
            // as bar 1 too. A bar is 240 / BPM seconds: at 120 BPM, bar 3.5 is 5 s.
            double bar = Math.Max(1.0, (x - HeaderWidth) / BarWidth + 1.0);
            // The tempo is floored at 1 BPM, so a tempo of 0 cannot divide by zero. It is treated
            // as 240 s per bar.
            return (bar - 1.0) * (240.0 / Math.Max(1, project.TempoBpm));
        }

        private void TracksCanvas_MouseLeftButtonDown_Automation(MouseButtonEventArgs e, PlaylistTrack track, Point clickPoint)
        {
            // The point's bar is snapped exactly like a clip start, and it is never placed before
            // bar 1.
            double bar = Math.Max(1, Math.Round(((clickPoint.X - HeaderWidth) / BarWidth + 1) / SnapStep) * SnapStep);
            int trackIdx = project.Tracks.FindIndex(t => t.Id == track.Id);
            double yInTrack = clickPoint.Y - trackIdx * TrackHeight;
            // The value comes from height inside the track, with a 10 px margin at the top and at
            // the bottom. A click 10 px above the track bottom gives the lane minimum, and a click
            // 10 px below the track top gives the maximum. Clicks in the margins are clamped to
            // those limits.
            double ratio = Math.Clamp((TrackHeight - 10 - yInTrack) / (TrackHeight - 20), 0, 1);
            var span = LaneRange(track);
            float v = span.Min + (float)ratio * (span.Max - span.Min);
            PushUndo();
            // The point is appended to the lane's list without sorting. Ordering by bar is left to
            // the code that reads the points.
            LanePoints(track).Add(new AutomationPoint { Bar = bar, Value = v });
            DrawTimeline();
            if (audioEngine.IsPlaying) RebuildAudioGraph();
        }
    }
}
