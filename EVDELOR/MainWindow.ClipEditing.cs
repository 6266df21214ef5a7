/*
 * Loads saved projects and handles the custom title bar, the metronome button, tempo entry,
 * audio-device callbacks, playhead placement, fade handle drags and clip edits (split, copy,
 * paste, duplicate, reverse). All of these act on the shared project, selectedClipIds, audioEngine
 * and several drag flags kept on the window. Each edit calls PushUndo before it changes anything,
 * then calls DrawTimeline, and calls RebuildAudioGraph only while the engine is playing so that
 * the running playback picks up the change. A fade drag is a three-step sequence: a MouseDown
 * handler records the starting values and captures the mouse, Fade_MouseMove changes the clip and
 * its overlay live, and Fade_MouseUp ends the drag and redraws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using OwnVST3Host;
using EVDELOR.Engine;

namespace EVDELOR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaces the whole open project with one read from a JSON file. A null result from
        /// Deserialize, which happens when the file holds the JSON literal null, leaves everything
        /// as it was. Any exception from reading, parsing or the reset steps below is reported as
        /// "Load Error" and is not rethrown.
        /// </summary>
        private void LoadProject_Click(object sender, RoutedEventArgs e)
        {
            // If ConfirmSaveIfDirty returns false, the load is abandoned before the dialog opens
            // or any state changes.
            if (!ConfirmSaveIfDirty()) return;
            // This runs before the dialog is built because ProjectsFolder is used as the dialog's
            // starting directory.
            ProjectStore.EnsureFolders();
            var dialog = new OpenFileDialog
            {
                Title = "Open Project",
                Filter = "EVDELOR Project (*.evdelor;*.json)|*.evdelor;*.json|All Files|*.*",
                InitialDirectory = ProjectStore.ProjectsFolder
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var json = File.ReadAllText(dialog.FileName);
                    // Malformed JSON throws here, and the catch below reports it.
                    var loaded = JsonSerializer.Deserialize<PlaylistProject>(json);
                    if (loaded != null)
                    {
                        audioEngine.Stop(); // Pehle se chalane wala sound rok de
                        // The keys are copied to a list first, so the loop does not depend on the
                        // dictionary staying unchanged while each instance is destroyed.
                        foreach (var state in _vstWrappers.Keys.ToList()) DestroyVstInstance(state);
                        _projectFilePath = dialog.FileName; // currently opened project
                        project = loaded;
                        // Tracks saved without a Plugins list get an empty one, so later code can
                        // enumerate plugins without null checks. The loop itself expects
                        // project.Tracks to be non-null.
                        foreach (var trackConfig in project.Tracks)
                        {
                            if (trackConfig.Plugins == null) trackConfig.Plugins = new List<PluginState>();
                        }
                        if (project.MasterPlugins == null) project.MasterPlugins = new List<PluginState>();

                        // Portable json → relative name: project folder ke neeche audio land karein hain
                        // (khud Projects/ ke neeche, ya Media/ ke neeche) — cwd se match ke bajaaye apne folder se hi resolve.
                        ProjectStore.ResolveMedia(project, System.IO.Path.GetDirectoryName(dialog.FileName));

                        // Everything below refers to clip, track or bar positions of the previous
                        // project, so it is cleared before anything is drawn. A fresh load counts
                        // as having no unsaved changes.
                        _dirty = false;
                        waveformCache.Clear();
                        activeClipId = null;
                        selectedMidiClipId = null;
                        selectedClipIds.Clear();
                        _undoStack.Clear(); _redoStack.Clear(); // purane project ki history naye project me na dikhe
                        _loopStartBar = 0;
                        _loopEndBar = 0;

                        _showPluginEditor = false; // Reset panel state on load
                        _isMasterPluginEditor = false;
                        // When the loaded project has no tracks, this becomes null and no track is
                        // selected.
                        selectedTrackId = project.Tracks.FirstOrDefault()?.Id; // focus first track
                        // The tempo is shown with one decimal, so 128 is shown as "128.0".
                        BpmTextBox.Text = project.TempoBpm.ToString("0.0");

                        LoadGlobalLibrary();
                        DrawTimeline();
                        DrawMixer();
                        RefreshLibraryUI();
                        RefreshVst3UI();
                        UpdateBottomPanel(); // Clear/Display Inline Editor
                        this.Focus();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Load Error: " + ex.Message);
                }
            }
        }

        // ✅ Window Titlebar Controls
private void Window_Minimize(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void Window_Maximize(object sender, RoutedEventArgs e)
        {
            // Any state other than Maximized, including Minimized, switches to Maximized.
            this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void Window_Close(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // When the user declines to close, Cancel is set and the base handler still runs with
            // it.
            if (!ConfirmSaveIfDirty()) { e.Cancel = true; }
            base.OnClosing(e);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so the call is made only in that
            // state.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Toggles the metronome in both the flag and the engine, recolours the button and starts
        /// or stops the pendulum swing.
        /// </summary>
        private void Metronome_Click(object sender, MouseButtonEventArgs e)
        {
            isMetronomeOn = !isMetronomeOn;
            audioEngine.UseMetronome = isMetronomeOn;

            // Update colors to match high visibility and identical stroke
            if (isMetronomeOn)
            {
                MetronomeBtn.Background = new SolidColorBrush(Color.FromRgb(123, 72, 255));
                MetronomeBody.Stroke = Brushes.White;
                MetronomePendulum.Stroke = Brushes.White;
            }
            else
            {
                MetronomeBtn.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["ControlBackground"];
                MetronomeBody.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A855F7"));
                MetronomePendulum.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1B3FF"));
            }

            if (isMetronomeOn)
            {
                // Start classic -18 to 18 swing animation
                var rt = MetronomePendulum.RenderTransform as RotateTransform;
                if (rt == null)
                {
                    // Rotation starts at 0 degrees around (8, 14) in the pendulum's own
                    // coordinates, which is the point it swings from. The transform is created
                    // only once and is reused on later clicks.
                    rt = new RotateTransform(0, 8, 14);
                    MetronomePendulum.RenderTransform = rt;
                }

                // One pass from -18 to 18 degrees takes 0.5 s, and AutoReverse brings it back, so
                // a full swing takes 1 s whatever the tempo is.
                var anim = new DoubleAnimation
                {
                    From = -18,
                    To = 18,
                    Duration = TimeSpan.FromSeconds(0.5),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                rt.BeginAnimation(RotateTransform.AngleProperty, anim);
            }
            else
            {
                // Stop animation and reset to 0 angle
                var rt = MetronomePendulum.RenderTransform as RotateTransform;
                if (rt != null)
                {
                    // Passing null removes the running animation. Without that, the animated value
                    // would keep overriding the Angle set on the next line.
                    rt.BeginAnimation(RotateTransform.AngleProperty, null);
                    rt.Angle = 0;
                }
            }

            if (audioEngine.IsPlaying) RebuildAudioGraph();
            // Marking the event handled keeps parent elements from also acting on this click.
            e.Handled = true;
        }
        private void BpmTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyBpm();
                // Enter ke baad focus TextBox se hatao taaki global shortcuts (Space/R/M/S) chal saken
                Keyboard.ClearFocus();
                this.Focus();
                // Marking Enter as handled keeps the key from reaching any other handler after the
                // tempo is applied.
                e.Handled = true;
            }
        }

        private void BpmTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // If focus leaving after Enter also raises this event, the second ApplyBpm finds the
            // same tempo and leaves through the early exit without adding another undo step.
            ApplyBpm();
        }

        private void ApplyBpm()
        {
            // Only values from 20 to 300 BPM inclusive are accepted. Text that fails to parse or
            // falls outside that range is replaced by the current tempo in the else branch.
            if (double.TryParse(BpmTextBox.Text, out var newBpm) && newBpm >= 20 && newBpm <= 300)
            {
                // A tempo within 0.01 of the current one changes nothing and adds no undo step.
                // Only the text is normalised, so "120" is shown as "120.0".
                if (Math.Abs(project.TempoBpm - newBpm) < 0.01)
                {
                    BpmTextBox.Text = newBpm.ToString("0.0");
                    return;
                }
                // The undo step is taken before the tempo changes, so undo restores the old value.
                // The stored tempo keeps full precision while the box is rounded: entering 95.55
                // stores 95.55 and shows "95.6".
                PushUndo();
                project.TempoBpm = newBpm;
                BpmTextBox.Text = newBpm.ToString("0.0");
                DrawTimeline();
                RebuildAudioGraph(); // Tempo change ke baad audio graph ka Offset recompute karna zaroori hai!
                // The loop range is sent to the engine again after the graph has been rebuilt for
                // the new tempo.
                PushLoopToEngine();
            }
            else
            {
                BpmTextBox.Text = project.TempoBpm.ToString("0.0");
            }
        }

        private void AudioEngine_PlaybackStopped(object sender, NAudio.Wave.StoppedEventArgs e)
        {
            try
            {
                // The engine can raise this event off the UI thread. In that case the handler
                // posts itself to the Dispatcher and returns, so the code below only ever runs on
                // the UI thread.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => AudioEngine_PlaybackStopped(sender, e)));
                    return;
                }

                // While the user is dragging the playhead, it is left where the user holds it.
                if (!isDraggingPlayhead)
                {
                    UpdatePlayheadPosition(audioEngine.PositionSeconds);
                }
            }
            catch (Exception) { }
        }

        private void AudioEngine_DeviceLost(object sender, string message)
        {
            try
            {
                // This is the same UI-thread hand-off used for PlaybackStopped. Exceptions in
                // either handler are swallowed.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => AudioEngine_DeviceLost(sender, message)));
                    return;
                }

                // Device se save nahi hua — adhoori recording timeline par lagaye rakhna yahin band karein
                if (_recordingClip != null) { project.Clips.Remove(_recordingClip); _recordingClip = null; }
                // The timeline is redrawn after the unfinished recording clip is removed, so that
                // clip disappears from view before the warning box blocks the UI.
                DrawTimeline();
                UpdatePlayheadPosition(audioEngine.PositionSeconds);
                MessageBox.Show(message, "EVDELOR", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception) { }
        }

        // The timeline playhead, a thin line across all tracks. DrawTimeline clears TracksCanvas,
        // so UpdatePlayheadPosition adds it back whenever it finds it gone.
        private Rectangle? _playhead;

        private void UpdatePlayheadPosition(double seconds)
        {
            // The rectangle is built on the first call only and reused afterwards.
            if (_playhead == null)
            {
                _playhead = new Rectangle { Width = 2, IsHitTestVisible = false };
                // The colour follows the theme's accent.
                _playhead.SetResourceReference(Shape.FillProperty, "AccentColor");
                // Drawn above the clips, including a clip lifted while it is dragged.
                Panel.SetZIndex(_playhead, 2);
            }
            if (_playhead.Parent == null) TracksCanvas.Children.Add(_playhead);
            // The height is set again on every call, so the line keeps spanning TracksCanvas after
            // its height changes.
            _playhead.Height = TracksCanvas.Height;

            // The playhead is not moved while the user is dragging it.
            if (isDraggingPlayhead) return;

            // Bars are 1-based and last 240 / BPM seconds, so 0 s sits at HeaderWidth; at 120 BPM, 5
            // s is bar 3.5. The 2 px line is centred on that point.
            double bar = seconds / (240.0 / Math.Max(1, project.TempoBpm)) + 1.0;
            Canvas.SetLeft(_playhead, HeaderWidth + (bar - 1.0) * BarWidth - 1);

            // The piano roll gets the same time in seconds, but only while its view is visible.
            if (PianoRollView.Visibility == Visibility.Visible)
                PianoRollPanel.UpdatePlayhead(seconds);
        }

        /// <summary>
        /// Starts a fade-in drag. The sender is the fade handle Border, and its Tag holds the clip
        /// id.
        /// </summary>
        private void FadeIn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender is Border border) && border.Tag is string clipId)
            {
                var clip = project.Clips.FirstOrDefault(c => c.Id == clipId);
                if (clip == null) return;

                PushUndo();
                activeClipId = clipId;
                // The clip's Border is the first Border directly on TracksCanvas whose Tag text
                // equals the id. If no such Border is found, no drag starts.
                activeFadeClipBorder = TracksCanvas.Children.OfType<Border>()
                    .FirstOrDefault(b => b.Tag?.ToString() == clipId);

                if (activeFadeClipBorder == null) return;
                // Only one drag mode can be active at a time, so the move, resize and fade-out
                // flags are cleared here.
                isDraggingFadeIn = true;
                isDraggingFadeOut = false;
                isDraggingClip = false;
                isResizingClip = false;

                initialFadeIn = clip.FadeInSeconds;
                fadeDragStart = e.GetPosition(TracksCanvas);
                // Capturing the mouse on the handle keeps move and up events arriving even when
                // the pointer leaves it during the drag.
                border.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Mirrors FadeIn_MouseDown, but records FadeOutSeconds and sets the fade-out flag instead.
        /// </summary>
        private void FadeOut_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender is Border border) && border.Tag is string clipId)
            {
                var clip = project.Clips.FirstOrDefault(c => c.Id == clipId);
                if (clip == null) return;

                PushUndo();
                activeClipId = clipId;
                activeFadeClipBorder = TracksCanvas.Children.OfType<Border>()
                    .FirstOrDefault(b => b.Tag?.ToString() == clipId);

                if (activeFadeClipBorder == null) return;
                isDraggingFadeOut = true;
                isDraggingFadeIn = false;
                isDraggingClip = false;
                isResizingClip = false;

                initialFadeOut = clip.FadeOutSeconds;
                fadeDragStart = e.GetPosition(TracksCanvas);
                border.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Turns the horizontal drag distance into seconds and clamps the fade being dragged. Only
        /// the overlay is updated while the mouse moves; the timeline and the audio are refreshed
        /// on mouse up.
        /// </summary>
        private void Fade_MouseMove(object sender, MouseEventArgs e)
        {
            if (!(isDraggingFadeIn || isDraggingFadeOut) || activeClipId == null || activeFadeClipBorder == null) return;

            var clip = project.Clips.FirstOrDefault(c => c.Id == activeClipId);
            if (clip == null) return;

            var pos = e.GetPosition(TracksCanvas);
            double deltaX = pos.X - fadeDragStart.X;
            double secondsPerBar = 240.0 / project.TempoBpm;
            // Pixels convert to bars through BarWidth, and bars convert to seconds at 240 / BPM.
            // At 120 BPM, a drag of half a BarWidth to the right is 0.5 × 2.0 = 1.0 s.
            double deltaSeconds = (deltaX / BarWidth) * secondsPerBar;
            double clipDurationSec = clip.LengthBars * secondsPerBar;

            if (isDraggingFadeIn)
            {
                // The two fades may not together reach the clip's full length; 0.1 s is left
                // between them. For a 4-bar clip at 120 BPM (8 s) with a 3 s fade-out, the fade-in
                // can grow to 4.9 s at most.
                double maxFade = Math.Max(0, clipDurationSec - clip.FadeOutSeconds - 0.1);
                clip.FadeInSeconds = Math.Clamp(initialFadeIn + deltaSeconds, 0, maxFade);
            }
            else if (isDraggingFadeOut)
            {
                double maxFade = Math.Max(0, clipDurationSec - clip.FadeInSeconds - 0.1);
                // Dragging the fade-out handle to the left should lengthen the fade, so the delta
                // is subtracted here.
                clip.FadeOutSeconds = Math.Clamp(initialFadeOut - deltaSeconds, 0, maxFade);
            }

            UpdateFadeVisuals(activeFadeClipBorder, clip);
        }

        private void Fade_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The early return leaves unrelated mouse-up events unhandled. activeClipId is kept
            // after the drag ends.
            if (!isDraggingFadeIn && !isDraggingFadeOut) return;
            isDraggingFadeIn = false;
            isDraggingFadeOut = false;
            activeFadeClipBorder = null;
            if (sender is Border border)
            {
                // Releasing capture is wrapped in a try so that a failure there cannot stop the
                // redraw below.
                try { border.ReleaseMouseCapture(); } catch { }
            }
            if (audioEngine.IsPlaying) RebuildAudioGraph();
            DrawTimeline(); // Ensure absolute canvas positions update
            e.Handled = true;
        }

        /// <summary>
        /// Draws the fade overlays as triangles inside the clip. Each overlay's width is the fade's
        /// share of the clip's length in seconds, applied to the Border width.
        /// </summary>
        private void UpdateFadeVisuals(Border clipBorder, PlaylistClip clip)
        {
            var content = clipBorder.Child as Grid;
            if (content == null) return;

            // Both overlays are Path children of the clip's Grid, found by their Tag text. A
            // missing Path is skipped.
            var fadeInPath = content.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault(p => p.Tag?.ToString() == "FadeInPath");
            var fadeOutPath = content.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault(p => p.Tag?.ToString() == "FadeOutPath");

            double w = clipBorder.Width;
            double h = clipBorder.Height;
            double secondsPerBar = 240.0 / project.TempoBpm;
            double clipDurationSec = clip.LengthBars * secondsPerBar;
            if (clipDurationSec <= 0) return;

            if (fadeInPath != null)
            {
                if (clip.FadeInSeconds > 0.01)
                {
                    // With an 8 s clip, a 2 s fade-in and a 400 px Border, xFade is 100 px. A
                    // Border whose Width was never set has a NaN width, and the guard on the next
                    // line turns that into 0.
                    double xFade = (clip.FadeInSeconds / clipDurationSec) * w;
                    if (double.IsNaN(xFade) || double.IsInfinity(xFade)) xFade = 0;

                    var geo = new PathGeometry();
                    // The triangle runs from the bottom-left corner to the top edge at xFade, then
                    // back along the top to the top-left corner.
                    var fig = new PathFigure { StartPoint = new Point(0, h), IsClosed = true };
                    fig.Segments.Add(new LineSegment(new Point(xFade, 0), true));
                    fig.Segments.Add(new LineSegment(new Point(0, 0), true));
                    geo.Figures.Add(fig);
                    fadeInPath.Data = geo;
                    fadeInPath.Visibility = Visibility.Visible;
                }
                else
                {
                    fadeInPath.Visibility = Visibility.Collapsed;
                }
            }

            if (fadeOutPath != null)
            {
                // Fades of 0.01 s or less are hidden instead of being drawn as a sliver.
                if (clip.FadeOutSeconds > 0.01)
                {
                    double xFade = (clip.FadeOutSeconds / clipDurationSec) * w;
                    if (double.IsNaN(xFade) || double.IsInfinity(xFade)) xFade = 0;

                    var geo = new PathGeometry();
                    // This is the fade-in triangle mirrored, anchored on the clip's right edge.
                    var fig = new PathFigure { StartPoint = new Point(w, h), IsClosed = true };
                    fig.Segments.Add(new LineSegment(new Point(w - xFade, 0), true));
                    fig.Segments.Add(new LineSegment(new Point(w, 0), true));
                    geo.Figures.Add(fig);
                    fadeOutPath.Data = geo;
                    fadeOutPath.Visibility = Visibility.Visible;
                }
                else
                {
                    fadeOutPath.Visibility = Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Splits every selected clip that the snapped playhead falls strictly inside. The left
        /// piece keeps the original Id and the fade-in, the right piece gets the fade-out, and the
        /// cut itself has no fade on either side.
        /// </summary>
        private void SplitSelectedClipsAtPlayhead()
        {
            if (selectedClipIds.Count == 0) return;

            double playheadBar = (audioEngine.PositionSeconds / (240.0 / project.TempoBpm)) + 1.0;
            // The playhead bar is snapped to the SnapStep grid and is never placed before bar 1.
            // At 120 BPM, 5.1 s gives bar 3.55; with a SnapStep of 0.25 that rounds to 14 × 0.25 =
            // 3.5.
            playheadBar = Math.Max(1.0, Math.Round(playheadBar / SnapStep) * SnapStep);

            bool changed = false;
            // The loop runs over a copy because the loop body adds the new right pieces to
            // selectedClipIds. Pieces added that way are not in the copy, so they are not split
            // again in the same pass.
            foreach (var cid in selectedClipIds.ToList())
            {
                var clip = project.Clips.FirstOrDefault(c => c.Id == cid);
                // A playhead within 0.01 bar of either clip edge splits nothing, so neither piece
                // can end up with zero length.
                if (clip != null && playheadBar > clip.StartBar + 0.01 && playheadBar < clip.StartBar + clip.LengthBars - 0.01)
                {
                    // The undo step is taken before the first split, so a split that cuts nothing
                    // leaves none.
                    if (!changed) PushUndo();
                    // The right-hand piece starts at the playhead and moves its source offset
                    // forward by the same span in seconds at the clip's warp speed. For example,
                    // at 120 BPM unwarped a cut 1.5 bars in adds 1.5 × 2.0 = 3.0 s to
                    // SourceOffsetSeconds. A reversed clip plays its source backwards, so there
                    // the left piece moves its offset by the right piece's span instead.
                    double offsetBars = playheadBar - clip.StartBar;
                    double sourcePerBar = 240.0 / project.TempoBpm * WarpMath.PlaybackSpeed(clip.Warp, clip.OriginalBpm, project.TempoBpm);
                    var newClip = new PlaylistClip
                    {
                        TrackId = clip.TrackId,
                        Name = clip.Name,
                        StartBar = playheadBar,
                        LengthBars = clip.LengthBars - offsetBars,
                        SourcePath = clip.SourcePath,
                        SourceOffsetSeconds = clip.SourceOffsetSeconds + (clip.IsReversed ? 0 : offsetBars * sourcePerBar),
                        FadeInSeconds = 0,
                        FadeOutSeconds = clip.FadeOutSeconds,
                        IsMidi = clip.IsMidi,
                        OriginalBpm = clip.OriginalBpm,
                        Warp = clip.Warp,
                        IsReversed = clip.IsReversed
                    };

                    if (clip.IsReversed) clip.SourceOffsetSeconds += (clip.LengthBars - offsetBars) * sourcePerBar;
                    clip.LengthBars = offsetBars;
                    clip.FadeOutSeconds = 0;

                    // Note positions are relative to the clip's start. Notes that start before the
                    // cut stay in the left piece. A note that crosses the cut is shortened, and
                    // its remainder becomes a new note at 0 in the right piece. Notes from the cut
                    // onward are moved into the right piece and shifted back by offsetBars. For a
                    // cut 2 bars in, a note at 1.5 that lasts 1 bar becomes 0.5 bar long, and a
                    // 0.5-bar note at 0 is added on the right.
                    if (clip.IsMidi)
                    {
                        var firstHalfNotes = new List<MidiNote>();
                        var secondHalfNotes = new List<MidiNote>();
                        foreach (var note in clip.MidiNotes)
                        {
                            if (note.StartBar < offsetBars)
                            {
                                if (note.StartBar + note.LengthBars > offsetBars)
                                {
                                    double rightLen = note.StartBar + note.LengthBars - offsetBars;
                                    var rightNote = new MidiNote { Pitch = note.Pitch, Velocity = note.Velocity, StartBar = 0.0, LengthBars = rightLen };
                                    note.LengthBars -= rightLen;
                                    secondHalfNotes.Add(rightNote);
                                }
                                firstHalfNotes.Add(note);
                            }
                            else
                            {
                                note.StartBar -= offsetBars;
                                secondHalfNotes.Add(note);
                            }
                        }
                        clip.MidiNotes = firstHalfNotes;
                        newClip.MidiNotes = secondHalfNotes;
                    }

                    project.Clips.Add(newClip);
                    // The right piece is added to the selection, so both halves stay selected
                    // after the split.
                    selectedClipIds.Add(newClip.Id);
                    changed = true;
                }
            }

            if (changed)
            {
                DrawTimeline();
                if (audioEngine.IsPlaying) RebuildAudioGraph();
            }
        }

        /// <summary>
        /// Replaces the clipboard with copies of the selected clips, taken in the order that
        /// selectedClipIds enumerates them. When nothing is selected, the clipboard is left as it
        /// was.
        /// </summary>
        private void CopySelectedClips()
        {
            if (selectedClipIds.Count == 0) return;
            _clipboardClips.Clear();
            foreach (var cid in selectedClipIds)
            {
                var clip = project.Clips.FirstOrDefault(c => c.Id == cid);
                if (clip != null)
                {
                    // The MIDI notes are copied one by one, so later edits to the project's clips
                    // do not change the clipboard. Unlike the other copies in this file, this one
                    // keeps the source clip's Id.
                    _clipboardClips.Add(new PlaylistClip
                    {
                        Id = clip.Id,
                        TrackId = clip.TrackId,
                        Name = clip.Name,
                        StartBar = clip.StartBar,
                        LengthBars = clip.LengthBars,
                        SourcePath = clip.SourcePath,
                        SourceOffsetSeconds = clip.SourceOffsetSeconds,
                        FadeInSeconds = clip.FadeInSeconds,
                        FadeOutSeconds = clip.FadeOutSeconds,
                        IsMidi = clip.IsMidi,
                        OriginalBpm = clip.OriginalBpm,
                        Warp = clip.Warp,
                        IsReversed = clip.IsReversed,
                        MidiNotes = clip.MidiNotes.Select(n => new MidiNote
                        {
                            Pitch = n.Pitch,
                            StartBar = n.StartBar,
                            LengthBars = n.LengthBars,
                            Velocity = n.Velocity
                        }).ToList()
                    });
                }
            }
        }

        /// <summary>
        /// Pastes the clipboard at the snapped playhead and keeps the clips' spacing, so the
        /// earliest clip lands on the playhead. Clips copied at bars 5 and 7 and pasted at bar 9
        /// land at bars 9 and 11, each on the track it was copied from.
        /// </summary>
        private void PasteClips()
        {
            if (_clipboardClips.Count == 0) return;

            double playheadBar = (audioEngine.PositionSeconds / (240.0 / project.TempoBpm)) + 1.0;
            playheadBar = Math.Max(1.0, Math.Round(playheadBar / SnapStep) * SnapStep);

            double minStart = _clipboardClips.Min(c => c.StartBar);

            PushUndo();
            // The pasted clips replace the current selection.
            selectedClipIds.Clear();

            foreach (var clip in _clipboardClips)
            {
                double relOffset = clip.StartBar - minStart;
                // Each paste copies the notes again, so two pastes of the same clipboard never
                // share MidiNote objects. No Id is copied from the clipboard clip.
                var newClip = new PlaylistClip
                {
                    TrackId = clip.TrackId,
                    Name = clip.Name,
                    StartBar = playheadBar + relOffset,
                    LengthBars = clip.LengthBars,
                    SourcePath = clip.SourcePath,
                    SourceOffsetSeconds = clip.SourceOffsetSeconds,
                    FadeInSeconds = clip.FadeInSeconds,
                    FadeOutSeconds = clip.FadeOutSeconds,
                    IsMidi = clip.IsMidi,
                    OriginalBpm = clip.OriginalBpm,
                    Warp = clip.Warp,
                    IsReversed = clip.IsReversed,
                    MidiNotes = clip.MidiNotes.Select(n => new MidiNote
                    {
                        Pitch = n.Pitch,
                        StartBar = n.StartBar,
                        LengthBars = n.LengthBars,
                        Velocity = n.Velocity
                    }).ToList()
                };
                project.Clips.Add(newClip);
                selectedClipIds.Add(newClip.Id);
            }

            DrawTimeline();
            if (audioEngine.IsPlaying) RebuildAudioGraph();
        }

        /// <summary>
        /// Copies the selected clips so that the copies start right where the selection ends. The
        /// offset is the span from the earliest start to the latest end: clips at bars 1–3 and 2–5
        /// give an offset of 4, so the copies land at 5–7 and 6–9.
        /// </summary>
        private void DuplicateSelectedClips()
        {
            if (selectedClipIds.Count == 0) return;
            PushUndo();

            // Both the end and the start are measured over selected ids that still resolve to
            // clips in the project.
            double maxEnd = selectedClipIds.Select(id => project.Clips.FirstOrDefault(c => c.Id == id)).Where(c => c != null).Max(c => c.StartBar + c.LengthBars);
            double minStart = selectedClipIds.Select(id => project.Clips.FirstOrDefault(c => c.Id == id)).Where(c => c != null).Min(c => c.StartBar);
            double offset = maxEnd - minStart;

            var newClips = new List<PlaylistClip>();
            foreach (var cid in selectedClipIds)
            {
                var clip = project.Clips.FirstOrDefault(c => c.Id == cid);
                if (clip != null)
                {
                    var newClip = new PlaylistClip
                    {
                        TrackId = clip.TrackId,
                        Name = clip.Name,
                        StartBar = clip.StartBar + offset,
                        LengthBars = clip.LengthBars,
                        SourcePath = clip.SourcePath,
                        SourceOffsetSeconds = clip.SourceOffsetSeconds,
                        FadeInSeconds = clip.FadeInSeconds,
                        FadeOutSeconds = clip.FadeOutSeconds,
                        IsMidi = clip.IsMidi,
                        OriginalBpm = clip.OriginalBpm,
                        Warp = clip.Warp,
                        IsReversed = clip.IsReversed,
                        MidiNotes = clip.MidiNotes.Select(n => new MidiNote
                        {
                            Pitch = n.Pitch,
                            StartBar = n.StartBar,
                            LengthBars = n.LengthBars,
                            Velocity = n.Velocity
                        }).ToList()
                    };
                    project.Clips.Add(newClip);
                    newClips.Add(newClip);
                }
            }

            // The selection is swapped for the copies only after the loop, because the loop is
            // still enumerating selectedClipIds.
            selectedClipIds.Clear();
            foreach (var nc in newClips) selectedClipIds.Add(nc.Id);

            DrawTimeline();
            if (audioEngine.IsPlaying) RebuildAudioGraph();
        }

        /// <summary>
        /// Toggles reverse playback on the selected audio clips. MIDI clips are skipped, and
        /// SourceOffsetSeconds is left unchanged.
        /// </summary>
        private void ReverseSelectedAudioClips()
        {
            if (selectedClipIds.Count == 0) return;
            PushUndo();
            foreach (var cid in selectedClipIds)
            {
                var clip = project.Clips.FirstOrDefault(c => c.Id == cid);
                if (clip != null && !clip.IsMidi)
                {
                    clip.IsReversed = !clip.IsReversed;
                }
            }
            DrawTimeline();
            if (audioEngine.IsPlaying) RebuildAudioGraph();
        }
    }
}
