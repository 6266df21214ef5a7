/*
 * Runs the bottom half of the main window and the keys that drive it. UpdateBottomPanel shows
 * exactly one of three views: a plug-in chain, the piano roll, or the mixer. It picks one from
 * selectedTrackId, selectedMidiClipId, _showPluginEditor and _isMasterPluginEditor. DrawMixer
 * rebuilds the strips and registers their meters in _channelMeters, and OnCompositionRendering
 * reads those meters on every frame. Most edits follow one order: PushUndo, change the project,
 * redraw, and call RebuildAudioGraph only while the engine plays. Window_PreviewKeyDown turns key
 * presses into these edits.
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
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.Midi;
using OwnVST3Host;
using System.Threading.Tasks;

namespace EVDELOR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a borderless modal text prompt in code. The result is the typed text only when
        /// the user confirms with OK or Enter. The close button and Cancel give back initialValue.
        /// For example, with "Drums" shown, typing "Kick" and pressing Cancel returns "Drums".
        /// </summary>
        private string ShowInputDialog(string title, string initialValue)
        {
            // With no window style, a transparent background and AllowsTransparency, the rounded
            // outer border becomes the visible edge of the dialog.
            var dialog = new Window
            {
                Width = 350,
                Height = 160,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent
            };

            var outerBorder = new Border { Background = (Brush)Application.Current.Resources["PanelBackground"], BorderBrush = (Brush)Application.Current.Resources["BorderColor"], BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var titleBar = new Border { Background = (Brush)Application.Current.Resources["WindowBackground"], CornerRadius = new CornerRadius(8, 8, 0, 0), Padding = new Thickness(10, 0, 10, 0) };
            // The window has no system title bar, so dragging this bar with the left button is the
            // only way to move it.
            titleBar.MouseLeftButtonDown += (s, e) => dialog.DragMove();

            var titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var txtTitle = new TextBlock { Text = title, Foreground = (Brush)Application.Current.Resources["TextPrimary"], FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(txtTitle, 0);

            var closeBtn = new Button { Content = "✕", Background = Brushes.Transparent, Foreground = (Brush)Application.Current.Resources["TextSecondary"], BorderThickness = new Thickness(0), Cursor = Cursors.Hand, Width = 24, Height = 24, Focusable = false };
            // Setting DialogResult on a window opened with ShowDialog closes it, and ShowDialog
            // then returns this value.
            closeBtn.Click += (s, e) => { dialog.DialogResult = false; };
            closeBtn.MouseEnter += (s, e) => closeBtn.Foreground = Brushes.Red;
            closeBtn.MouseLeave += (s, e) => closeBtn.Foreground = (Brush)Application.Current.Resources["TextSecondary"];
            Grid.SetColumn(closeBtn, 1);

            titleGrid.Children.Add(txtTitle);
            titleGrid.Children.Add(closeBtn);
            titleBar.Child = titleGrid;
            Grid.SetRow(titleBar, 0);

            var contentGrid = new Grid { Margin = new Thickness(15) };
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var input = new TextBox { Text = initialValue, Background = (Brush)Application.Current.Resources["WindowBackground"], Foreground = (Brush)Application.Current.Resources["TextPrimary"], Padding = new Thickness(5), Margin = new Thickness(0, 0, 0, 15), BorderBrush = (Brush)Application.Current.Resources["BorderColor"], BorderThickness = new Thickness(1), CaretBrush = (Brush)Application.Current.Resources["TextPrimary"] };
            Grid.SetRow(input, 0);
            contentGrid.Children.Add(input);

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // The buttons are not focusable, so keyboard focus stays in the text box and Enter
            // keeps reaching its KeyDown handler.
            var okBtn = new Button { Content = "OK", Width = 70, Height = 30, Margin = new Thickness(0, 0, 10, 0), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7B48FF")), Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, Focusable = false };
            var cancelBtn = new Button { Content = "Cancel", Width = 70, Height = 30, Background = (Brush)Application.Current.Resources["ControlBackground"], Foreground = (Brush)Application.Current.Resources["TextPrimary"], BorderThickness = new Thickness(0), Cursor = Cursors.Hand, Focusable = false };

            // The result starts as initialValue and is overwritten only by OK or Enter. Every
            // other way of closing leaves it unchanged.
            string result = initialValue;
            okBtn.Click += (s, e) => { result = input.Text; dialog.DialogResult = true; };
            cancelBtn.Click += (s, e) => dialog.DialogResult = false;
            // Enter is marked handled after it confirms, so the key goes no further once the
            // dialog is closing.
            input.KeyDown += (s, ev) => { if (ev.Key == Key.Enter) { result = input.Text; dialog.DialogResult = true; ev.Handled = true; } };

            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);
            Grid.SetRow(btnPanel, 1);
            contentGrid.Children.Add(btnPanel);
            Grid.SetRow(contentGrid, 1);

            grid.Children.Add(titleBar);
            grid.Children.Add(contentGrid);
            outerBorder.Child = grid;
            dialog.Content = outerBorder;

            // Selecting the whole initial text means the first keystroke replaces it rather than
            // appending to it.
            input.Focus();
            input.SelectAll();
            bool? ok = dialog.ShowDialog();
            this.Focus();
            // ShowDialog returns a nullable bool, so only an explicit true returns the edited
            // text. Both false and null fall back to initialValue.
            return ok == true ? result : initialValue;
        }

        /// <summary>
        /// Replaces the project field with a fresh project: 128 BPM, master volume 1, empty master
        /// chain, library and favourites, and four tracks of which only the third is MIDI. It only
        /// assigns the field. Nothing is redrawn or handed to the engine here.
        /// </summary>
        private void CreateDefaultProject()
        {
            project = new PlaylistProject
            {
                Name = "New Project",
                TempoBpm = 128.0,
                MasterVolume = 1f,
                MasterPlugins = new List<PluginState>(),
                Tracks = new List<PlaylistTrack>
                {
                    new PlaylistTrack { Name = "Drums", Color = "#7C3AED" },
                    new PlaylistTrack { Name = "Bass", Color = "#2563EB" },
                    new PlaylistTrack { Name = "Piano (MIDI)", Color = "#DB2777", IsMidi = true },
                    new PlaylistTrack { Name = "Vocals", Color = "#059669" }
                },
                LibraryFolders = new List<LibraryFolder>(),
                Favorites = new List<string>()
            };
        }

    /// <summary>
    /// Renders the selected clips into one new WAV file on a worker thread, then swaps them for a
    /// single audio clip that plays that file. The project changes only after the render succeeds.
    /// A failed render leaves the clips, the selection and the undo stack as they were.
    /// </summary>
    private async void ConsolidateSelectedClips()
    {
        if (selectedClipIds.Count == 0) return;

        // selectedClipIds can hold ids that no longer match a clip, so the list is rebuilt from
        // project.Clips. If nothing matches, the method stops before pausing playback.
        var clipsToMerge = project.Clips.Where(c => selectedClipIds.Contains(c.Id)).ToList();
        if (clipsToMerge.Count == 0) return;

        bool wasPlaying = audioEngine.IsPlaying;
        // Playback is paused during the render. It is restarted at the end through StartPlayback,
        // or resumed directly if the render fails.
        if (wasPlaying) audioEngine.Pause();

        // The file name carries the first six characters of a new GUID, so repeated consolidations
        // in the same folder get different names.
        string newFileName = $"Consolidated_{Guid.NewGuid().ToString().Substring(0, 6)}.wav";
        string newFilePath = Path.Combine(RenderedFolder, newFileName);

        try
        {
            // Task.Run keeps the render off the UI thread. The await continues on the UI thread,
            // so the project and the controls below are changed from the thread that owns them.
            await Task.Run(() => audioEngine.ExportConsolidatedAudio(project, clipsToMerge, newFilePath));
        }
        catch (Exception ex)
        {
            // On failure the user sees the message, a paused engine is resumed, and the method
            // returns before any undo entry or clip change.
            MessageBox.Show(ex.Message, "Consolidate", MessageBoxButton.OK, MessageBoxImage.Warning);
            if (wasPlaying) audioEngine.Resume();
            return;
        }

        // The undo entry is taken only once the render has worked, and before any clip is removed.
        PushUndo();

        double minBar = clipsToMerge.Min(c => c.StartBar);
        // A bar is taken as four beats of 60/BPM seconds, which gives 240/BPM. At 120 BPM that is
        // 2 s per bar. The Math.Max keeps a zero or negative tempo from dividing by zero or going
        // negative.
        double secPerBar = 240.0 / Math.Max(1.0, project.TempoBpm);
        // The fallback length runs from the earliest start to the latest end. Clips spanning bars
        // 2–4 and 3–6 give minBar 2 and a length of 4 bars.
        double lengthBars = clipsToMerge.Max(c => c.StartBar + c.LengthBars) - minBar;

        try
        {
            using var reader = new AudioFileReader(newFilePath);
            // If the rendered file opens, its real duration replaces the fallback. For example, 8
            // s at 120 BPM gives 4 bars, with a floor of 0.05 bar. A read error is swallowed, so
            // the span computed above stays.
            lengthBars = Math.Max(0.05, reader.TotalTime.TotalSeconds / secPerBar);
        }
        catch { }

        // The merged clip goes on the track of the first selected clip in project order, even if
        // the selection spans several tracks. The clips merged are those rendered, whatever is
        // selected now.
        string targetTrackId = clipsToMerge[0].TrackId;
        // Removal is by the clip objects that were rendered, so clips selected or added during the
        // await are left in place.
        project.Clips.RemoveAll(c => clipsToMerge.Contains(c));

        // The new clip starts at the earliest merged start and plays the file from offset 0. Warp
        // is off, and OriginalBpm records the tempo the file was rendered at.
        var newClip = new PlaylistClip
        {
            TrackId = targetTrackId,
            Name = "Consolidated Audio",
            SourcePath = newFilePath,
            StartBar = minBar,
            LengthBars = lengthBars,
            IsMidi = false,
            SourceOffsetSeconds = 0,
            OriginalBpm = project.TempoBpm,
            Warp = false
        };

        project.Clips.Add(newClip);

        // The selection becomes just the new clip. Any open piano roll is closed because the new
        // clip is audio, and UpdateBottomPanel shows the resulting view.
        selectedClipIds.Clear();
        selectedClipIds.Add(newClip.Id);
        activeClipId = newClip.Id;
        selectedMidiClipId = null;

        UpdateBottomPanel();
        DrawTimeline();

        // Playback restarts through StartPlayback rather than Resume, so the engine receives the
        // changed project along with the current loop range.
        if (wasPlaying) StartPlayback();
    }

        /// <summary>
        /// Converts the snap combo's index into a SnapStep measured in bars. It returns early while
        /// TimelineGrid is still null, so nothing is drawn before the timeline exists.
        /// </summary>
        private void MainSnapCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TimelineGrid == null) return;
            // The entries are fractions of a bar (1/4, 1/8, 1/16, 1/32), and any other index
            // falls back to 0.01 bar.
            if (MainSnapCombo.SelectedIndex == 0) SnapStep = 0.25;
            else if (MainSnapCombo.SelectedIndex == 1) SnapStep = 0.125;
            else if (MainSnapCombo.SelectedIndex == 2) SnapStep = 0.0625;
            else if (MainSnapCombo.SelectedIndex == 3) SnapStep = 0.03125;
            else SnapStep = 0.01;
            // Redraws the timeline so its grid shows the new step.
            DrawTimeline();
        }

        /// <summary>
        /// As a Preview handler on the window, this sees each key before the focused control does.
        /// The checks run in this order: the typing keyboard, piano-roll pass-through, Ctrl
        /// shortcuts, Escape, Space, track creation, and Delete. The first branch that matches
        /// returns, so order decides which shortcut wins.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The piano roll counts as active only when it is visible and keyboard focus is
            // somewhere inside it, not merely when it is shown.
            bool pianoRollActive = PianoRollView.Visibility == Visibility.Visible && PianoRollView.IsKeyboardFocusWithin;

            // Virtual keyboard routes before the generic handling so its keys aren't
            // swallowed by the clip shortcuts
            if ((_typingKeyboard || _midiRecordingClip != null) &&
                !(Keyboard.FocusedElement is TextBox) &&
                HandleTypingKey(e))
                return;

            // True when the typing keyboard is on and no modifier is held. For example, a bare C
            // played as a note, as opposed to Ctrl+C.
            bool typingOnly = _typingKeyboard && Keyboard.Modifiers == ModifierKeys.None;

            if (pianoRollActive && (e.Key == Key.C || e.Key == Key.V || e.Key == Key.D))
            {
                // Unless only the typing keyboard is in play, C, V and D return unhandled here so
                // the piano roll gets them for its own copy, paste and duplicate.
                if (!typingOnly) return;
            }

            // Ctrl+R starts or stops recording. This branch and most Ctrl shortcuts below are
            // skipped while a TextBox has focus, so the key reaches the text box.
            if (e.Key == Key.R && Keyboard.Modifiers == ModifierKeys.Control && !(Keyboard.FocusedElement is TextBox))
            {
                try { ToggleRecordingAsync(); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Recording", MessageBoxButton.OK, MessageBoxImage.Warning); }
                e.Handled = true; return;
            }
            else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && !(Keyboard.FocusedElement is TextBox))
            {
                CopySelectedClips(); e.Handled = true; return;
            }
            else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && !(Keyboard.FocusedElement is TextBox))
            {
                PasteClips(); e.Handled = true; return;
            }
            else if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control && !(Keyboard.FocusedElement is TextBox))
            {
                DuplicateSelectedClips(); e.Handled = true; return;
            }
            else if (e.Key == Key.R && Keyboard.Modifiers == ModifierKeys.None && !(Keyboard.FocusedElement is TextBox))
            {
                // Plain R, with no modifier, reverses the selected audio clips, while Ctrl+R above
                // records. A Shift or Alt combination matches neither branch.
                ReverseSelectedAudioClips(); e.Handled = true; return;
            }
            else if (e.Key == Key.X && Keyboard.Modifiers == ModifierKeys.Control && !(Keyboard.FocusedElement is TextBox))
            {
                // Cut is copy followed by delete. The clipboard is filled even when nothing is
                // selected, but the undo entry and the deletion happen only when something is.
                CopySelectedClips();
                if (selectedClipIds.Count > 0)
                {
                    PushUndo();
                    // This must be read before the selection is cleared. Afterwards there would be
                    // no way to tell whether the open piano-roll clip was among those cut.
                    bool wasMidiRollClip = selectedMidiClipId != null && selectedClipIds.Contains(selectedMidiClipId);
                    project.Clips.RemoveAll(c => selectedClipIds.Contains(c.Id));
                    if (activeClipId != null && selectedClipIds.Contains(activeClipId)) activeClipId = null;
                    selectedClipIds.Clear();
                    if (wasMidiRollClip) { selectedMidiClipId = null; UpdateBottomPanel(); }
                    DrawTimeline();
                    // The graph is rebuilt only while playing. A stopped engine receives the
                    // project on the next Play call made in StartPlayback.
                    if (audioEngine.IsPlaying) RebuildAudioGraph();
                }
                e.Handled = true; return;
            }
            else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control && !(Keyboard.FocusedElement is TextBox))
            {
                SaveProject(false); e.Handled = true; return;
            }
            else if (e.Key == Key.E && Keyboard.Modifiers == ModifierKeys.Control && !(Keyboard.FocusedElement is TextBox))
            {
                SplitSelectedClipsAtPlayhead(); e.Handled = true; return;
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && !(Keyboard.FocusedElement is TextBox))
            {
                // This branch takes any modifier set that includes Ctrl, so Ctrl+Alt+Z undoes as
                // well. Shift+Z is tested first so that Ctrl+Shift+Z redoes instead of undoing.
                if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Shift) != 0) { Redo(); e.Handled = true; return; }
                else if (e.Key == Key.Z) { Undo(); e.Handled = true; return; }
                else if (e.Key == Key.Y) { Redo(); e.Handled = true; return; }
                else if (e.Key == Key.J) { ConsolidateSelectedClips(); e.Handled = true; return; }
                else if (e.Key == Key.W)
                {
                    // Ctrl+W flips warp on every selected audio clip and skips MIDI clips. A
                    // single undo entry covers the whole toggle, and one is taken even if no audio
                    // clip is selected.
                    PushUndo();
                    foreach (string cid in selectedClipIds.ToList())
                    {
                        var sc = project.Clips.FirstOrDefault(c => c.Id == cid);
                        if (sc != null && !sc.IsMidi)
                        {
                            sc.Warp = !sc.Warp;
                            // A clip warped without a known source tempo takes the current tempo
                            // as its original. A clip with OriginalBpm 0, warped at 128 BPM, gets
                            // 128.
                            if (sc.Warp && sc.OriginalBpm <= 0.0) sc.OriginalBpm = project.TempoBpm;
                        }
                    }
                    DrawTimeline();
                    if (audioEngine.IsPlaying) RebuildAudioGraph();
                    e.Handled = true; return;
                }
            }

            // The chain view covers the roll, so the first Escape closes the chain.
            // UpdateBottomPanel then shows the roll if a MIDI clip is still open, and a second
            // Escape closes that.
            if (e.Key == Key.Escape && PluginEditorView.Visibility == Visibility.Visible)
            {
                ClosePluginEditor_Click(this, new RoutedEventArgs()); e.Handled = true; return;
            }
            else if (e.Key == Key.Escape && PianoRollView.Visibility == Visibility.Visible)
            {
                ClosePianoRoll_Click(this, EventArgs.Empty); e.Handled = true; return;
            }
            else if (e.Key == Key.Space)
            {
                // Space is taken away from a focused text box too. The box loses focus, and the
                // handled key never types a space into it.
                if (Keyboard.FocusedElement is TextBox) { Keyboard.ClearFocus(); this.Focus(); }
                // While audio or MIDI is recording, Space stops the recording instead of changing
                // transport state.
                if (audioEngine.IsRecordActive || _isMidiRecording)
                {
                    try { StopRecordingAndReturnAsync(); }
                    catch (Exception ex) { MessageBox.Show(ex.Message, "Recording", MessageBoxButton.OK, MessageBoxImage.Warning); }
                }
                else if (audioEngine.IsPlaying || audioEngine.IsPaused)
                {
                    // The position is read before Stop and sought back afterwards. The playhead
                    // stays where playback stopped, and the next Space plays on from there.
                    double returnPos = audioEngine.PositionSeconds;
                    audioEngine.Stop();
                    audioEngine.Seek(returnPos);
                    UpdatePlayheadPosition(returnPos);
                }
                else
                {
                    StartPlayback();
                }
                e.Handled = true; return;
            }
            else if (e.Key == Key.T && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Ctrl+T and Ctrl+M have no TextBox check, so they add a track even while a text
                // box has focus.
                AddNewTrack(isMidi: false); e.Handled = true; return;
            }
            else if (e.Key == Key.M && Keyboard.Modifiers == ModifierKeys.Control)
            {
                AddNewTrack(isMidi: true); e.Handled = true; return;
            }
            else if (e.Key == Key.M && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                // This needs exactly Ctrl+Shift, so plain Ctrl+M above adds a MIDI track and does
                // not create a clip.
                CreateMidiClipAtPlayhead(); e.Handled = true; return;
            }
            else if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                if (!(Keyboard.FocusedElement is TextBox))
                {
                    // When the focused piano roll has notes selected, Delete and Back return
                    // unhandled so the roll deletes notes, not clips.
                    if (pianoRollActive && PianoRollPanel.HasSelectedNotes) return;
                    // Only Delete removes clips. Back is matched here but always falls through
                    // unhandled.
                    if (e.Key == Key.Delete)
                    {
                        DeleteSelectedClips();
                        e.Handled = true; return;
                    }
                }
            }
        }

        /// <summary>
        /// Clears both chain flags, so UpdateBottomPanel falls back to the piano roll if a MIDI
        /// clip is still open, and to the mixer otherwise.
        /// </summary>
        private void ClosePluginEditor_Click(object sender, RoutedEventArgs e)
        {
            // Closing the master chain gives the selected track its header highlight back.
            _showPluginEditor = false;
            _isMasterPluginEditor = false;
            UpdateTrackHeaderSelection();
            UpdateBottomPanel();
        }

        /// <summary>
        /// Forgets the open MIDI clip. The panel then shows the mixer, or the chain if one is still
        /// requested.
        /// </summary>
        private void ClosePianoRoll_Click(object? sender, EventArgs e)
        {
            selectedMidiClipId = null;
            UpdateBottomPanel();
        }

        /// <summary>
        /// Runs for every key release with no focus or modifier check, so a key is always dropped
        /// from _pressedKeys and passed to ReleaseTypingKey.
        /// </summary>
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            _pressedKeys.Remove(e.Key);
            ReleaseTypingKey(e.Key);
        }

        /// <summary>
        /// Hands the edited project to the engine, which builds a fresh snapshot and swaps it in.
        /// </summary>
        private void RebuildAudioGraph()
        {
            audioEngine.UpdateProject(project);
        }

        /// <summary>
        /// Plays the project from the playhead. The loop range is handed over first, so a loop
        /// cleared by a new or opened project does not keep playing from the engine.
        /// </summary>
        private void StartPlayback()
        {
            PushLoopToEngine();
            audioEngine.Play(project, audioEngine.PositionSeconds);
        }

        /// <summary>
        /// Moves the engine and the drawn playhead together. The piano roll receives this as its
        /// seek callback.
        /// </summary>
        private void SeekTo(double seconds)
        {
            audioEngine.Seek(seconds);
            UpdatePlayheadPosition(seconds);
        }

        /// <summary>
        /// Runs once per rendered frame: the playhead follows playback, the meters are read, MIDI
        /// from a hardware keyboard is taken in, and the clip being recorded grows with its take.
        /// </summary>
        private void OnCompositionRendering(object? sender, EventArgs e)
        {
            // The playhead follows the engine only during playback, while meters and MIDI input
            // are serviced on every frame, whether or not anything plays.
            if (audioEngine.IsPlaying) UpdatePlayheadPosition(audioEngine.PositionSeconds);
            UpdateChannelMeters();
            DrainMidiInput();

            // The recording clip is resized and its peaks redrawn at most every 50 ms, not on every
            // frame.
            if (_recordingClip == null || !audioEngine.IsRecording) return;
            if ((DateTime.UtcNow - _lastRecordUiUpdate).TotalMilliseconds < 50) return;
            _lastRecordUiUpdate = DateTime.UtcNow;

            // The clip spans what has been recorded so far, never less than its 0.05-bar start.
            double secondsPerBar = 240.0 / Math.Max(1, project.TempoBpm);
            // At 120 BPM (2 s per bar), 3 s recorded gives 1.5 bars, and 0.05 s recorded is raised
            // to 0.05 bar.
            _recordingClip.LengthBars = Math.Max(0.05, audioEngine.RecordedSeconds / secondsPerBar);
            // The clip's border is found by its Tag matching the recording clip's id. If the
            // timeline has not drawn it yet, this frame's update stops here.
            var border = TracksCanvas.Children.OfType<Border>().FirstOrDefault(IsRecordingClipBorder);
            if (border == null) return;
            border.Width = _recordingClip.LengthBars * BarWidth;

            // DrawClips gives the recording clip an empty polyline on a canvas below its label.
            var liveFill = (border.Child as Grid)?.Children.OfType<Canvas>().FirstOrDefault()?
                .Children.OfType<System.Windows.Shapes.Polyline>().FirstOrDefault();
            if (liveFill == null) return;
            // CopyPeaks fills _recordPeaks and returns how many entries are valid. The loop reads
            // only those n entries.
            int n = audioEngine.CopyPeaks(_recordPeaks);
            // Each peak is a vertical stroke about the middle of the 25 px-shorter lane below the
            // label, and the peaks are spread evenly over the clip's width.
            double mid = (border.Height - 25) / 2;
            // Each peak adds two points, a top and a bottom, so the collection is sized for 2n.
            var points = new PointCollection(n * 2);
            for (int i = 0; i < n; i++)
            {
                // Peaks are spaced evenly across the width. With 100 peaks on a 300 px border,
                // they sit 3 px apart.
                double x = i * border.Width / n;
                // Peaks above 1 are clamped to full height. A peak of 0.5 on an 85 px border gives
                // mid 30 and a = 15, drawing a stroke from y 15 to y 45.
                double a = Math.Min(1f, _recordPeaks[i]) * mid;
                points.Add(new Point(x, mid - a));
                points.Add(new Point(x, mid + a));
            }
            // A new point collection replaces the old one rather than editing it in place, so the
            // polyline picks up the whole new shape at once.
            liveFill.Points = points;
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // The frame handler is removed first, so no per-frame update touches the engine or
                // the plug-ins while they are torn down.
                CompositionTarget.Rendering -= OnCompositionRendering;
                // The keys are copied with ToList, so the dictionary may change while each
                // instance is destroyed.
                foreach (var s in _vstWrappers.Keys.ToList()) 
                {
                    DestroyVstInstance(s);
                }
                _autosaveTimer?.Stop();
                _midiIn.Dispose();
                audioEngine.Dispose();
            }
            catch {}
            // Any teardown error is swallowed, so base.OnClosed and the process exit still run.
            // Environment.Exit(0) ends the process even if other windows or threads are still
            // alive.
            base.OnClosed(e);
            Environment.Exit(0);
        }

        /// <summary>
        /// Shows one bottom view: the plug-in chain of the selected track or of the master, else
        /// the piano roll of the open MIDI clip, else the mixer. The chain lies over the roll: FX
        /// buttons and plug-in drops open it whatever clip is open, and a double-click on a MIDI
        /// clip closes it to show the roll.
        /// </summary>
        private void UpdateBottomPanel()
        {
            var track = project.Tracks.FirstOrDefault(t => t.Id == selectedTrackId);
            // A clip id counts only if it names a MIDI clip whose track still exists. Otherwise
            // the roll is not shown.
            var midiClip = project.Clips.FirstOrDefault(c => c.Id == selectedMidiClipId && c.IsMidi);
            var midiTrack = midiClip == null ? null : project.Tracks.FirstOrDefault(t => t.Id == midiClip.TrackId);
            // The chain needs a selected track unless it is the master chain. An FX request left
            // over after its track is deleted therefore falls back to the roll or the mixer.
            bool showChain = _showPluginEditor && (_isMasterPluginEditor || track != null);
            bool showRoll = !showChain && midiTrack != null;

            PluginEditorView.Visibility = showChain ? Visibility.Visible : Visibility.Collapsed;
            PianoRollView.Visibility = showRoll ? Visibility.Visible : Visibility.Collapsed;
            MixerView.Visibility = showChain || showRoll ? Visibility.Collapsed : Visibility.Visible;

            if (showRoll)
            {
                // The roll is loaded only for another clip object (a new clip, or one replaced by
                // undo); the clip it already holds is redrawn, keeping its selection and scroll.
                if (ReferenceEquals(PianoRollPanel.CurrentClip, midiClip))
                {
                    PianoRollPanel.RefreshFromModel();
                }
                else
                {
                    // The roll receives callbacks for note preview on the clip's track, for redraw
                    // after edits (with a rebuild only during playback), for undo, and for
                    // seeking.
                    PianoRollPanel.Initialize(midiClip!, project, midiTrack!,
                        pitch => PreviewTrackNote(midiTrack!, pitch),
                        () =>
                        {
                            DrawTimeline();
                            if (audioEngine.IsPlaying) RebuildAudioGraph();
                        },
                        PushUndo,
                        SeekTo);
                }
                return;
            }
            if (!showChain)
            {
                DrawMixer();
                return;
            }

            // The chain is the project's live list, so changes made through these controls write
            // straight into the project.
            var chain = _isMasterPluginEditor ? project.MasterPlugins : track!.Plugins;
            PluginEditorTitle.Text = _isMasterPluginEditor ? "Master FX" : track!.Name + " FX";
            // The chain view is rebuilt from scratch on every call, and each plug-in gets one
            // card.
            PluginChainPanel.Children.Clear();
            foreach (var state in chain)
            {
                var body = new StackPanel();
                var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                var enabled = new CheckBox
                {
                    Content = "On",
                    IsChecked = state.IsEnabled,
                    Foreground = (Brush)Application.Current.Resources["TextPrimary"],
                    VerticalAlignment = VerticalAlignment.Center,
                    Focusable = false
                };
                // The slots crossfade in and out of bypass on their own, so nothing is rebuilt.
                enabled.Click += (s, ev) =>
                {
                    // The undo entry is taken before the flag changes, so undo restores the
                    // previous state.
                    PushUndo();
                    state.IsEnabled = enabled.IsChecked == true;
                };
                DockPanel.SetDock(enabled, Dock.Right);
                head.Children.Add(enabled);
                var name = new TextBlock
                {
                    Foreground = (Brush)Application.Current.Resources["TextPrimary"],
                    FontWeight = FontWeights.Bold,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                head.Children.Add(name);
                body.Children.Add(head);

                if (state.IsVst3)
                {
                    name.Text = state.TypeName;
                    var editorBtn = new Button
                    {
                        Content = "Editor",
                        Padding = new Thickness(10, 4, 10, 4),
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7B48FF")),
                        Foreground = Brushes.White,
                        BorderThickness = new Thickness(0),
                        Cursor = Cursors.Hand,
                        Focusable = false
                    };
                    // The plug-in loads asynchronously when the button is clicked. Errors are
                    // caught inside the handler, because an async lambda on an event cannot pass
                    // exceptions back to the caller.
                    editorBtn.Click += async (s, ev) =>
                    {
                        try
                        {
                            var wrapper = await audioEngine.GetOrLoadVstAsync(state);
                            if (wrapper == null)
                            {
                                ShowToast("Couldn't load " + state.TypeName);
                                return;
                            }
                            // Pinned while the window holds it, so a rebuild never retires the
                            // instance under its open editor.
                            audioEngine.PinVst(state);
                            _vstWrappers[state] = wrapper;
                            // There is one editor controller per plug-in state. A second click
                            // shows the existing editor instead of creating another.
                            if (!_openVstEditors.TryGetValue(state, out var editor))
                            {
                                editor = new OwnVST3Host.NativeWindow.VstEditorController(wrapper);
                                _openVstEditors[state] = editor;
                            }
                            editor.Show();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, "Plugin", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    };
                    body.Children.Add(editorBtn);
                }
                else
                {
                    // The live instance is the one the engine plays, so edits are heard at once.
                    var instance = PluginLoader.GetOrCreate(state, audioEngine.SampleRate, 2);
                    // If no instance could be created, the card falls back to the stored type name
                    // and shows only its header.
                    name.Text = instance?.Name ?? state.TypeName;
                    // A plug-in with its own UI supplies its editor. Any other live instance gets
                    // a labelled slider for each of its parameters.
                    if (instance is IEvdelorPluginWithUI withUi)
                    {
                        body.Children.Add(withUi.CreateEditor(state));
                    }
                    else if (instance != null)
                    {
                        foreach (var parameter in instance.Parameters)
                        {
                            body.Children.Add(new TextBlock
                            {
                                Text = parameter.Name,
                                Foreground = (Brush)Application.Current.Resources["TextSecondary"],
                                FontSize = 10
                            });
                            var slider = SliderOf(parameter.Min, parameter.Max, parameter.Value);
                            slider.Width = 160;
                            // One undo entry per drag, taken when the slider is pressed.
                            slider.PreviewMouseLeftButtonDown += (s, ev) => PushUndo();
                            slider.ValueChanged += (s, ev) =>
                            {
                                parameter.Value = (float)slider.Value;
                                // Values are stored by parameter name, so two parameters with the
                                // same name would share one stored entry.
                                state.ParameterValues[parameter.Name] = parameter.Value;
                            };
                            body.Children.Add(slider);
                        }
                    }
                }

                PluginChainPanel.Children.Add(new Border
                {
                    Background = (Brush)Application.Current.Resources["ControlBackground"],
                    BorderBrush = (Brush)Application.Current.Resources["BorderColor"],
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = body
                });
            }

            var addBtn = new Button
            {
                Content = "+ Add",
                Padding = new Thickness(10, 4, 10, 4),
                Background = (Brush)Application.Current.Resources["ControlBackground"],
                Foreground = (Brush)Application.Current.Resources["TextPrimary"],
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Top
            };
            addBtn.Click += (s, ev) =>
            {
                var browser = new PluginBrowserWindow { Owner = this };
                // Cancelling the browser, or closing it with nothing chosen, adds nothing and
                // takes no undo entry.
                if (browser.ShowDialog() != true || browser.SelectedPlugin == null) return;
                // The browser lists VST plug-ins, so the choice goes on the chain as a dropped
                // VST3 does.
                PushUndo();
                chain.Add(new PluginState
                {
                    TypeName = browser.SelectedPlugin.Name,
                    AssemblyPath = browser.SelectedPlugin.Path,
                    IsVst3 = true
                });
                // The panel is rebuilt so the new card appears before the Add button.
                UpdateBottomPanel();
                if (audioEngine.IsPlaying) RebuildAudioGraph();
            };
            PluginChainPanel.Children.Add(addBtn);
        }

        /// <summary>
        /// Rebuilds the mixer: one strip per track in project order, then the master strip last.
        /// </summary>
        private void DrawMixer()
        {
            MixerPanel.Children.Clear();
            // Meters are registered again with their strips, so no meter of a removed track stays.
            _channelMeters.Clear();

            foreach (var track in project.Tracks)
            {
                // Pan runs from -1 to 1. The undo entry is taken on press, so one drag gives one
                // entry.
                var pan = new Slider { Minimum = -1, Maximum = 1, Value = track.Pan, ToolTip = "Pan", Margin = new Thickness(0, 8, 0, 0) };
                pan.PreviewMouseLeftButtonDown += (s, ev) => PushUndo();
                pan.ValueChanged += (s, ev) =>
                {
                    track.Pan = (float)pan.Value;
                    // Each pan change calls RebuildAudioGraph, whether or not the engine is
                    // playing, and it does so for every step of a drag.
                    RebuildAudioGraph();
                };
                // Track volume has no live setter in the engine, so the graph is rebuilt.
                MixerPanel.Children.Add(MixerStrip(track.Id, track.Name, ThemeManager.GetTrackColor(track.Color), track.Volume, v =>
                {
                    track.Volume = v;
                    RebuildAudioGraph();
                }, pan));
            }

            // The master has no pan. Its volume goes straight into the live snapshot, and its strip
            // takes the plug-ins dropped on it; its FX button opens the master chain.
            var fx = CreateTrackToggleButton("FX", false, Color.FromRgb(123, 72, 255), (s, ev) =>
            {
                _showPluginEditor = true;
                _isMasterPluginEditor = true;
                UpdateTrackHeaderSelection();
                UpdateBottomPanel();
                ev.Handled = true;
            });
            fx.Margin = new Thickness(0, 8, 0, 0);
            var master = MixerStrip("master", "Master", Color.FromRgb(168, 85, 247), project.MasterVolume, v =>
            {
                project.MasterVolume = v;
                // The master volume is set live through SetVolume, with no graph rebuild, unlike
                // track volume and pan.
                audioEngine.SetVolume(v);
            }, fx);
            // Drops are enabled on the master strip only, through its DragOver and Drop handlers.
            master.AllowDrop = true;
            master.DragOver += Master_DragOver;
            master.Drop += Master_Drop;
            MixerPanel.Children.Add(master);

            // A strip: name, volume fader (0 to 1.5, as the volume lane), meter, and the control
            // given below them.
            Border MixerStrip(string meterId, string title, Color color, float volume, Action<float> setVolume, FrameworkElement below)
            {
                // The same height is given to the fader, to the meter bars and to ChannelMeter as
                // Max, so both the fader and the meter use one 120 px scale.
                const double meterHeight = 120;
                var body = new StackPanel();
                body.Children.Add(new Border { Height = 3, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(color), Margin = new Thickness(0, 0, 0, 6) });
                body.Children.Add(new TextBlock
                {
                    Text = title,
                    Foreground = (Brush)Application.Current.Resources["TextPrimary"],
                    FontWeight = FontWeights.Bold,
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = HorizontalAlignment.Center
                });

                var fader = new Slider { Orientation = Orientation.Vertical, Minimum = 0, Maximum = 1.5, Value = volume, Height = meterHeight, ToolTip = "Volume" };
                // One undo entry per drag, taken when the fader is pressed.
                fader.PreviewMouseLeftButtonDown += (s, ev) => PushUndo();
                fader.ValueChanged += (s, ev) => setVolume((float)fader.Value);

                // The peak and RMS bars start 1 px tall and are bottom-aligned, so they grow
                // upward. The RMS bar uses the strip colour at alpha 140 of 255.
                var peak = new Border { Width = 5, Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Background = new SolidColorBrush(color) };
                var rms = new Border { Width = 5, Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Background = new SolidColorBrush(Color.FromArgb(140, color.R, color.G, color.B)), Margin = new Thickness(2, 0, 0, 0) };
                var clip = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = MeterClipOff, Margin = new Thickness(0, 0, 0, 3) };
                var bars = new StackPanel { Orientation = Orientation.Horizontal, Height = meterHeight };
                bars.Children.Add(peak);
                bars.Children.Add(rms);
                var meter = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
                meter.Children.Add(clip);
                meter.Children.Add(new Border { Background = (Brush)Application.Current.Resources["WindowBackground"], Padding = new Thickness(2, 0, 2, 0), Child = bars });
                // Meters are keyed by track id, or by "master" for the master strip. A later entry
                // with the same key replaces the earlier one.
                _channelMeters[meterId] = new ChannelMeter(peak, rms, clip, meterHeight);

                var faderAndMeter = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
                faderAndMeter.Children.Add(fader);
                faderAndMeter.Children.Add(meter);
                body.Children.Add(faderAndMeter);
                body.Children.Add(below);

                return new Border
                {
                    Width = 90,
                    Background = (Brush)Application.Current.Resources["ControlBackground"],
                    BorderBrush = (Brush)Application.Current.Resources["BorderColor"],
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8),
                    Margin = new Thickness(0, 0, 6, 0),
                    Child = body
                };
            }
        }

        /// <summary>
        /// Clip-light colours shared by all strips: a dark red for off and a bright red for lit.
        /// </summary>
        private static readonly SolidColorBrush MeterClipOff = Frozen(Color.FromRgb(0x46, 0x23, 0x28));
        private static readonly SolidColorBrush MeterClipOn = Frozen(Color.FromRgb(0xFF, 0x3C, 0x3C));
        /// <summary>
        /// Holds one strip's peak bar, RMS bar and clip light, together with Max, the bar container
        /// height they are drawn within. ClipLit is the one mutable member, recording whether the
        /// clip light is currently lit.
        /// </summary>
        private sealed class ChannelMeter
        {
            public ChannelMeter(Border peak, Border rms, System.Windows.Shapes.Ellipse clip, double max)
            {
                Peak = peak; Rms = rms; Clip = clip; Max = max;
            }
            public Border Peak { get; }
            public Border Rms { get; }
            public System.Windows.Shapes.Ellipse Clip { get; }
            public double Max { get; }
            public bool ClipLit;
        }
        /// <summary>
        /// Compares the border's Tag text with the recording clip's id. Its only shown caller uses
        /// it after checking that _recordingClip is not null.
        /// </summary>
        private bool IsRecordingClipBorder(Border b) => b.Tag?.ToString() == _recordingClip.Id;

        private readonly record struct LaneSpan(float Min, float Max);
        }
    }
