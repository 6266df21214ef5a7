/*
 * Builds the timeline's visuals as WPF elements: the bar-number ruler, the loop strip, grid lines,
 * clip blocks with waveform or MIDI previews and their fade and resize handles, and automation
 * lanes. Everything is placed from HeaderWidth, BarWidth and TrackHeight, with bar 1 starting at
 * HeaderWidth and each track taking one row of TrackHeight. The loop handlers share the drag flags
 * and _loopStartBar/_loopEndBar, redraw through DrawTimeline on every change, and send the loop to
 * the audio engine in seconds only when the mouse is released. Clips pass through GetVisualClips
 * first, so overlapping clips are drawn cut the way SnapshotBuilder renders them. Waveforms come
 * from peaks that are decoded once per file and kept in waveformCache.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using EVDELOR.Engine;

namespace EVDELOR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a 20 by 20 toggle. The tooltip comes from the text: "M" gives Mute, "S" gives
        /// Solo, and any other text gives FX. isToggled is captured when the button is made, so the
        /// button's look is fixed for its lifetime and a new button is needed to show a new state.
        /// </summary>
        private Border CreateTrackToggleButton(string text, bool isToggled, Color activeColor, MouseButtonEventHandler onClick)
        {
            var b = new Border
            {
                Width = 20, Height = 20,
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(isToggled ? activeColor : Color.FromArgb(40, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 4, 0),
                ToolTip = text == "M" ? "Mute" : text == "S" ? "Solo" : "FX"
            };
            
            b.Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            
            b.MouseLeftButtonDown += onClick;
            // Hover raises the background alpha from 40 to 80, and leaving restores 40. Both
            // handlers skip toggled buttons so the active colour is never overwritten.
            b.MouseEnter += (s, ev) => { if (!isToggled) b.Background = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)); };
            b.MouseLeave += (s, ev) => { if (!isToggled) b.Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)); };
            
            return b;
        }

        /// <summary>
        /// Clears and rebuilds both the ruler and the loop canvas on every call, sizing them to
        /// TimelineGrid's width.
        /// </summary>
        private void DrawRuler()
        {
            RulerCanvas.Children.Clear();
            RulerCanvas.Width = TimelineGrid.Width;
            RulerCanvas.Height = 15;

            LoopCanvas.Children.Clear();
            LoopCanvas.Width = TimelineGrid.Width;
            LoopCanvas.Height = 15;

            // Pick the smallest label divisor that keeps bar numbers from
            // overlapping each other.
            int[] divisors = { 1, 2, 4, 8, 16, 32, 64 };
            // 64 is the fallback used when even 64 bars span less than 100 px. For example, with
            // BarWidth 30, 1 bar is 30 px, 2 bars are 60 px and 4 bars are 120 px, so the divisor
            // is 4 and the labels read 1, 5, 9 and so on.
            int labelDivisor = 64;
            foreach (var d in divisors)
            {
                if (BarWidth * d >= 100)
                {
                    labelDivisor = d;
                    break;
                }
            }

            double totalWidth = TimelineGrid.Width;
            // Covers the visible width plus two spare bars. Labels whose left edge would fall past
            // the total width stop the loop early.
            int barCount = (int)((totalWidth - HeaderWidth) / BarWidth) + 2;
            if (barCount < 1) barCount = 1;

            for (int i = 1; i <= barCount; i++)
            {
                double barLeft = HeaderWidth + (i - 1) * BarWidth;
                if (barLeft > totalWidth) break;
                var text = new TextBlock
                {
                    Text = i.ToString(),
                    Foreground = (Brush)Application.Current.Resources["TextSecondary"],
                    FontSize = 10
                };
                Canvas.SetLeft(text, barLeft + 4);
                Canvas.SetTop(text, 1);
                RulerCanvas.Children.Add(text);

                // Together with the loop's own i++, this advances i by labelDivisor. With a
                // divisor of 4, the labels go 1, 5, 9.
                i += labelDivisor - 1;
            }

            // A start bar of 0 means there is no loop, and an end at or before the start is not
            // drawn.
            if (_loopEndBar > _loopStartBar && _loopStartBar > 0)
            {
                // Bars are 1-based, so with BarWidth 40, bar 3 begins 80 px to the right of
                // HeaderWidth.
                double loopStart = HeaderWidth + (_loopStartBar - 1.0) * BarWidth;
                double loopEnd = HeaderWidth + (_loopEndBar - 1.0) * BarWidth;
                // The width is held to at least 1 px so the shaded region never collapses.
                var loopRect = new System.Windows.Shapes.Rectangle
                {
                    Width = Math.Max(1, loopEnd - loopStart),
                    Height = 15,
                    Fill = new SolidColorBrush(Color.FromArgb(100, 168, 85, 247))
                };
                Canvas.SetLeft(loopRect, loopStart);
                Canvas.SetTop(loopRect, 0);
                LoopCanvas.Children.Add(loopRect);

                var startMarker = new Border
                {
                    Width = 8,
                    Height = 15,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A855F7")),
                    Tag = "LoopStart",
                    Cursor = Cursors.SizeWE
                };
                // Each marker is 8 px wide and is centred on its loop edge by the -4 offset. Its
                // Tag tells LoopMarker_MouseDown which edge to drag.
                Canvas.SetLeft(startMarker, loopStart - 4);
                Canvas.SetTop(startMarker, 0);
                startMarker.MouseLeftButtonDown += LoopMarker_MouseDown;
                LoopCanvas.Children.Add(startMarker);

                var endMarker = new Border
                {
                    Width = 8,
                    Height = 15,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A855F7")),
                    Tag = "LoopEnd",
                    Cursor = Cursors.SizeWE
                };
                Canvas.SetLeft(endMarker, loopEnd - 4);
                Canvas.SetTop(endMarker, 0);
                endMarker.MouseLeftButtonDown += LoopMarker_MouseDown;
                LoopCanvas.Children.Add(endMarker);
            }

            // Both strips are shifted by the negative horizontal scroll offset so they line up
            // with the scrolled tracks. Each transform is only set when it and TimelineScroll
            // exist.
            if (RulerTranslate != null && TimelineScroll != null)
                RulerTranslate.X = -TimelineScroll.HorizontalOffset;
            if (LoopTranslate != null && TimelineScroll != null)
                LoopTranslate.X = -TimelineScroll.HorizontalOffset;
        }

        /// <summary>
        /// Sets exactly one of the two edge flags from the marker's Tag and clears the whole-loop
        /// drag. The mouse is captured on the marker so the drag keeps receiving input when the
        /// pointer leaves it. Marking the event handled stops ordinary handlers further along the
        /// route from also treating it as a click.
        /// </summary>
        private void LoopMarker_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border b && b.Tag is string tag)
            {
                _isDraggingLoopStart = tag == "LoopStart";
                _isDraggingLoopEnd = tag == "LoopEnd";
                _isDraggingLoop = false;
                b.CaptureMouse();
                e.Handled = true;
            }
        }

        private void LoopArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(LoopCanvas);
            // Converts the pixel position to a 1-based fractional bar, then snaps it. For example,
            // with BarWidth 40 and SnapStep 0.25, a click 100 px past HeaderWidth gives 3.5, which
            // is already on the grid. Math.Max keeps clicks left of bar 1 at bar 1.
            double clickedBar = (pos.X - HeaderWidth) / BarWidth + 1.0;
            clickedBar = Math.Max(1, Math.Round(clickedBar / SnapStep) * SnapStep);
            _isDraggingLoop = true;
            _isDraggingLoopStart = false;
            _isDraggingLoopEnd = false;
            // The clicked bar becomes the fixed anchor for the rest of the drag. The loop starts
            // out one snap step long so it is visible right away.
            _loopDragStartBar = clickedBar;
            _loopStartBar = clickedBar;
            _loopEndBar = clickedBar + SnapStep;
            DrawTimeline();
            (sender as Border)?.CaptureMouse();
            e.Handled = true;
        }

        private void LoopArea_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves only matter while a loop drag is active and the left button is still held
            // down.
            if (!_isDraggingLoop && !_isDraggingLoopStart && !_isDraggingLoopEnd) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;

            var pos = e.GetPosition(LoopCanvas);
            double currentBar = (pos.X - HeaderWidth) / BarWidth + 1.0;
            currentBar = Math.Max(1, Math.Round(currentBar / SnapStep) * SnapStep);

            if (_isDraggingLoopStart)
            {
                // The start is kept between bar 1 and one snap step before the end, so the loop
                // never inverts or becomes empty.
                _loopStartBar = Math.Clamp(currentBar, 1, _loopEndBar - SnapStep);
            }
            else if (_isDraggingLoopEnd)
            {
                // The end is kept at least one snap step after the start.
                _loopEndBar = Math.Max(_loopStartBar + SnapStep, currentBar);
            }
            else if (_isDraggingLoop)
            {
                // Ordering the anchor and the current bar lets the user drag either way. For
                // example, anchor 5 and current 3 give a loop from 3 to 5. A minimum length of one
                // snap step is enforced.
                _loopStartBar = Math.Min(_loopDragStartBar, currentBar);
                _loopEndBar = Math.Max(_loopDragStartBar, currentBar);
                if (_loopEndBar - _loopStartBar < SnapStep)
                    _loopEndBar = _loopStartBar + SnapStep;
            }
            DrawTimeline();
        }

        private void LoopArea_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDraggingLoop || _isDraggingLoopStart || _isDraggingLoopEnd)
            {
                // A whole-area drag that ends one snap step long or shorter, which is a plain
                // click, clears the loop to 0,0. Dragging only an edge never clears the loop.
                if (_isDraggingLoop && (_loopEndBar - _loopStartBar) <= SnapStep)
                {
                    _loopStartBar = 0;
                    _loopEndBar = 0;
                }
                _isDraggingLoop = false;
                _isDraggingLoopStart = false;
                _isDraggingLoopEnd = false;
                (sender as Border)?.ReleaseMouseCapture();
                DrawTimeline();
                // The engine is updated only on release, not on every move during the drag.
                PushLoopToEngine();
                e.Handled = true;
            }
        }

        private void PushLoopToEngine()
        {
            // Bars are 1-based and a bar lasts 240 / BPM seconds, so at 120 BPM bars 3 to 5 loop 4 s
            // to 8 s. A start of 0 means no loop, and the engine takes an empty range as none.
            double secondsPerBar = 240.0 / Math.Max(1, project.TempoBpm);
            // This is the same test DrawRuler uses to decide whether a loop exists. The tempo
            // above is held to at least 1 to avoid dividing by zero.
            if (_loopEndBar > _loopStartBar && _loopStartBar > 0)
                audioEngine.SetLoop((_loopStartBar - 1.0) * secondsPerBar, (_loopEndBar - 1.0) * secondsPerBar);
            else
                audioEngine.SetLoop(0, 0);
        }

        /// <summary>
        /// Adds lines to TracksCanvas without clearing it, so repeated calls stack lines unless the
        /// canvas is cleared between draws.
        /// </summary>
        private void DrawGrid()
        {
            double totalWidth = TimelineGrid.Width;
            double totalHeight = TimelineGrid.Height;
            
            // The step width determines how many minor ticks we draw per bar.
            // A 1/16 step -> 16 minor ticks per bar, a 1/4 step -> 4, etc.
            int stepsPerBar = (int)Math.Round(1.0 / SnapStep);
            // For example, SnapStep 0.25 gives 4 steps per bar. SnapStep 2 gives Math.Round(0.5),
            // which is 0, and is raised to 1. SnapStep 0.001 gives 1000 and is capped at 64.
            if (stepsPerBar < 1) stepsPerBar = 1;
            if (stepsPerBar > 64) stepsPerBar = 64; // Safety cap for rendering

            // Uses Ceiling plus two spare bars so the right edge is always covered. Lines past the
            // edge are cut off inside the loop.
            int barCount = (int)Math.Ceiling((totalWidth - HeaderWidth) / BarWidth) + 2;
            if (barCount < 0) return;

            // Assumes the TextSecondary resource is a SolidColorBrush. The cast throws otherwise.
            var baseColor = ((SolidColorBrush)Application.Current.Resources["TextSecondary"]).Color;
            // Three alphas of the same colour: 70 for bar starts, 40 for half-bar lines and 15 for
            // all other steps.
            var primaryLinePen = new SolidColorBrush(Color.FromArgb(70, baseColor.R, baseColor.G, baseColor.B));
            var secondaryLinePen = new SolidColorBrush(Color.FromArgb(40, baseColor.R, baseColor.G, baseColor.B));
            var tertiaryLinePen = new SolidColorBrush(Color.FromArgb(15, baseColor.R, baseColor.G, baseColor.B));

            for (int i = 0; i < barCount; i++)
            {
                for (int s = 0; s < stepsPerBar; s++)
                {
                    double x = HeaderWidth + i * BarWidth + s * (BarWidth / stepsPerBar);
                    // Allows 1 px of slack at both edges. Columns past the right edge end that
                    // bar, and columns before the header are skipped.
                    if (x > totalWidth + 1) break;
                    if (x < HeaderWidth - 1) continue;

                    bool isStrongLine = s == 0;
                    // A middle line exists only when stepsPerBar is even. With 4 steps, s = 2 is
                    // the middle line; with 3 steps there is none.
                    bool isMidLine = s != 0 && s * 2 == stepsPerBar;
                    var pen = isStrongLine ? primaryLinePen : isMidLine ? secondaryLinePen : tertiaryLinePen;

                    // Hit testing is off so the lines never take clicks meant for the clips
                    // beneath them.
                    var l = new Line
                    {
                        X1 = x, Y1 = 0, X2 = x, Y2 = totalHeight,
                        Stroke = pen,
                        StrokeThickness = 1,
                        IsHitTestVisible = false
                    };
                    TracksCanvas.Children.Add(l);
                }
            }
        }

        /// <summary>
        /// Adds clip blocks and then automation lanes to TracksCanvas, so the lanes are drawn over
        /// the clips. Each block and handle carries the clip id in its Tag for the mouse handlers.
        /// </summary>
        private void DrawClips()
        {
            foreach (var clip in GetVisualClips(project.Clips))
            {
                // The track's index is the row the clip sits on. Clips whose track is not in the
                // project are skipped.
                int tIdx = project.Tracks.FindIndex(t => t.Id == clip.TrackId);
                if (tIdx == -1) continue;

                var track = project.Tracks[tIdx];

                // Position at (clip.StartBar - 1) bars from the header edge so that
                // "Bar 1" lands exactly at HeaderWidth (no off-by-one pixel error).
                double x = HeaderWidth + (clip.StartBar - 1.0) * BarWidth;
                // Blocks sit 10 px below the top of their row and are a fixed 60 px tall. The
                // width is the clip length in bars times BarWidth.
                double y = tIdx * TrackHeight + 10;
                
                double w = clip.LengthBars * BarWidth;
                double h = 60;
                
                var clr = ThemeManager.GetTrackColor(track.Color);

                bool isMulti = selectedClipIds.Contains(clip.Id);
                bool isActive = clip.Id == activeClipId;
                // A selected clip or the active clip gets a 2 px white border. All others get a 1
                // px dark one.
                Brush borderBrush = (isMulti || isActive) ? Brushes.White : new SolidColorBrush(Color.FromArgb(80, 0, 0, 0));
                double borderThick = (isMulti || isActive) ? 2 : 1;

                var border = new Border
                {
                    Width = w,
                    Height = h,
                    Background = new SolidColorBrush(Color.FromArgb(200, clr.R, clr.G, clr.B)),
                    CornerRadius = new CornerRadius(4),
                    Tag = clip.Id,
                    Cursor = Cursors.SizeAll,
                    BorderBrush = borderBrush,
                    BorderThickness = new Thickness(borderThick),
                    ClipToBounds = true,
                    SnapsToDevicePixels = true
                };
                border.MouseLeftButtonDown += Clip_MouseLeftButtonDown;
                border.MouseMove += Clip_MouseMove;
                border.MouseLeftButtonUp += Clip_MouseLeftButtonUp;
                border.MouseRightButtonDown += Clip_MouseRightButtonDown;

                var grid = new Grid { ClipToBounds = true };
                
                // The reference comparison matches only an uncut recording clip. That clip shows a
                // label and an empty white polyline in place of its content, and gets no fades,
                // warp mark or resize handle.
                if (clip == _recordingClip)
                {
                    grid.Children.Add(new TextBlock
                    {
                        Text = "Recording...",
                        Foreground = Brushes.White,
                        FontSize = 11,
                        Margin = new Thickness(10, 5, 0, 0),
                        FontWeight = FontWeights.Bold
                    });
                    
                    var liveGhost = new Canvas { Margin = new Thickness(0, 20, 0, 0), IsHitTestVisible = false };
                    var liveFill = new System.Windows.Shapes.Polyline
                    {
                        Stroke = Brushes.White,
                        StrokeThickness = 1,
                        Opacity = 0.85
                    };
                    liveGhost.Children.Add(liveFill);
                    grid.Children.Add(liveGhost);
                }
                else
                {
                    // Only audio clips whose source file exists get a waveform. The window is the
                    // clip length in seconds, so 2 bars at 120 BPM covers 4 s starting at
                    // SourceOffsetSeconds. The waveform is drawn 35 px tall below a 20 px label
                    // band.
                    if (!clip.IsMidi && !string.IsNullOrEmpty(clip.SourcePath) && File.Exists(clip.SourcePath))
                    {
                        double secondsWindow = clip.LengthBars * (240.0 / project.TempoBpm);
                        var wave = CreateWaveform(clip.SourcePath, w, h - 25, clip.SourceOffsetSeconds, secondsWindow);
                        if (wave != null)
                        {
                            wave.Margin = new Thickness(0, 20, 0, 5);
                            wave.IsHitTestVisible = false;
                            grid.Children.Add(wave);
                        }
                    }

                    grid.Children.Add(new TextBlock
                    {
                        Text = clip.Name + (clip.IsReversed ? " (Rev)" : ""),
                        Foreground = Brushes.White,
                        FontSize = 11,
                        Margin = new Thickness(10, 5, 0, 0),
                        FontWeight = FontWeights.SemiBold,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                    // A yellow W in the top-right corner marks a warped audio clip.
                    if (clip.Warp && !clip.IsMidi)
                    {
                        var warpIcon = new TextBlock
                        {
                            Text = "W",
                            Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 0)),
                            FontSize = 10,
                            FontWeight = FontWeights.Bold,
                            Margin = new Thickness(0, 5, 10, 0),
                            HorizontalAlignment = HorizontalAlignment.Right,
                            VerticalAlignment = VerticalAlignment.Top
                        };
                        grid.Children.Add(warpIcon);
                    }

                    if (clip.IsMidi)
                    {
                        var notes = new Canvas { Margin = new Thickness(2, 16, 2, 2), IsHitTestVisible = false, ClipToBounds = true };
                        // The pitch range comes from the clip's own notes. An empty clip falls
                        // back to 48 to 72, and a single repeated pitch is widened by 12 so the
                        // division below never divides by zero.
                        int minP = clip.MidiNotes.Count > 0 ? clip.MidiNotes.Min(n => n.Pitch) : 48;
                        int maxP = clip.MidiNotes.Count > 0 ? clip.MidiNotes.Max(n => n.Pitch) : 72;
                        if (maxP == minP) maxP = minP + 12;
                        double gridH = h - 18;
                        foreach (var n in clip.MidiNotes)
                        {
                            double sb = n.StartBar;
                            double eb = n.StartBar + n.LengthBars;
                            // Note bars are relative to the clip's start. Notes entirely outside 0
                            // to LengthBars are skipped and the rest are clipped to that range, so
                            // a note at -0.5 lasting 1 bar shows from 0 to 0.5.
                            if (eb <= 0 || sb >= clip.LengthBars) continue;
                            double vsb = Math.Max(0, sb);
                            double veb = Math.Min(clip.LengthBars, eb);
                            double nx = vsb * BarWidth;
                            double nw = (veb - vsb) * BarWidth;
                            if (nw <= 0) continue;
                            // Higher pitches sit higher. With gridH 42, the lowest pitch lands at
                            // y = 39 and the highest at y = 3. For example, with a range of 60 to
                            // 72, pitch 66 gives 0.5 × 36 + 3 = 21.
                            double ny = (1.0 - (n.Pitch - minP) / (double)(maxP - minP)) * (gridH - 6) + 3;
                            // Notes are at least 2 px wide so very short ones stay visible.
                            var r = new System.Windows.Shapes.Rectangle { Width = Math.Max(2, nw), Height = 3, Fill = Brushes.White, Opacity = 0.9, RadiusX = 2, RadiusY = 2 };
                            Canvas.SetLeft(r, nx); Canvas.SetTop(r, ny);
                            notes.Children.Add(r);
                        }
                        grid.Children.Add(notes);
                    }

                    // Fade overlays
                    var fadeInPath = new System.Windows.Shapes.Path { Tag = "FadeInPath", Fill = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
                    grid.Children.Add(fadeInPath);

                    var fadeOutPath = new System.Windows.Shapes.Path { Tag = "FadeOutPath", Fill = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
                    grid.Children.Add(fadeOutPath);

                    // Fade-in and fade-out handles sit in the top-left and top-right corners,
                    // carry the clip id, and share the same move and release handlers.
                    var fadeInHandle = new Border { Width = 10, Height = 10, Background = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)), CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Cursor = Cursors.SizeWE, Tag = clip.Id, ToolTip = "Fade In" };
                    fadeInHandle.MouseLeftButtonDown += FadeIn_MouseDown;
                    fadeInHandle.MouseMove += Fade_MouseMove;
                    fadeInHandle.MouseLeftButtonUp += Fade_MouseUp;
                    grid.Children.Add(fadeInHandle);

                    var fadeOutHandle = new Border { Width = 10, Height = 10, Background = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)), CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Cursor = Cursors.SizeWE, Tag = clip.Id, ToolTip = "Fade Out" };
                    fadeOutHandle.MouseLeftButtonDown += FadeOut_MouseDown;
                    fadeOutHandle.MouseMove += Fade_MouseMove;
                    fadeOutHandle.MouseLeftButtonUp += Fade_MouseUp;
                    grid.Children.Add(fadeOutHandle);

                    // The resize strip runs down the right edge below the top 15 px, leaving the
                    // corner to the fade-out handle. It reuses the clip's move and release
                    // handlers.
                    var rHandle = new Border { Width = 8, Background = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)), HorizontalAlignment = HorizontalAlignment.Right, CornerRadius = new CornerRadius(0, 4, 4, 0), Cursor = Cursors.SizeWE, Tag = clip.Id, Margin = new Thickness(0, 15, 0, 0) };
                    rHandle.MouseLeftButtonDown += ResizeHandle_MouseLeftButtonDown;
                    rHandle.MouseMove += Clip_MouseMove;
                    rHandle.MouseLeftButtonUp += Clip_MouseLeftButtonUp;
                    grid.Children.Add(rHandle);
                }

                border.Child = grid;
                
                Canvas.SetLeft(border, x);
                Canvas.SetTop(border, y);
                TracksCanvas.Children.Add(border);
                // Called for every drawn block, including the recording clip, which has no fade
                // shapes or handles.
                UpdateFadeVisuals(border, clip);
            }

            // Draw timeline-level automation lanes
            foreach (var track in project.Tracks.Where(t => t.ShowAutomation))
            {
                int tIdx = project.Tracks.FindIndex(t => t.Id == track.Id);
                if (tIdx == -1) continue;

                double laneY = tIdx * TrackHeight;

                // Points are sorted by bar so the polyline runs left to right. The span from
                // LaneRange is used to scale each value.
                var pts = LanePoints(track).OrderBy(p => p.Bar).ToList();
                var span = LaneRange(track);
                if (pts.Count > 0)
                {
                    var line = new Polyline
                    {
                        Stroke = new SolidColorBrush(Color.FromRgb(168, 85, 247)),
                        StrokeThickness = 2,
                        IsHitTestVisible = false
                    };
                    foreach (var p in pts)
                    {
                        double px = HeaderWidth + (p.Bar - 1.0) * BarWidth;
                        double normVal = NormalizeLane(p.Value, span);
                        // If the normalized value runs from 0 to 1, then 0 lands 10 px above the
                        // row's bottom and 1 lands 10 px below its top. With TrackHeight 80, that
                        // is y offsets of 70 and 10.
                        double py = laneY + (TrackHeight - 10) - (normVal * (TrackHeight - 20));
                        line.Points.Add(new Point(px, py));
                    }
                    TracksCanvas.Children.Add(line);

                    // A draggable dot is drawn over each point, reusing the same coordinates as
                    // the line.
                    foreach (var pt in pts)
                    {
                        double dotX = HeaderWidth + (pt.Bar - 1.0) * BarWidth;
                        double normVal = NormalizeLane(pt.Value, span);
                        double dotY = laneY + (TrackHeight - 10) - (normVal * (TrackHeight - 20));

                        var dot = new Ellipse
                        {
                            Width = 10, Height = 10,
                            Fill = Brushes.White,
                            Stroke = new SolidColorBrush(Color.FromRgb(168, 85, 247)),
                            StrokeThickness = 2,
                            Tag = pt,
                            Cursor = Cursors.SizeAll
                        };

                        // The 10 px dot is centred on its point.
                        Canvas.SetLeft(dot, dotX - 5);
                        Canvas.SetTop(dot, dotY - 5);

                        dot.MouseLeftButtonDown += AutomationPoint_MouseDown;
                        dot.MouseMove += AutomationPoint_MouseMove;
                        dot.MouseLeftButtonUp += AutomationPoint_MouseUp;
                        // Right-clicking a dot removes that point from its track and redraws. The
                        // audio graph is rebuilt only while playback is running.
                        dot.MouseRightButtonDown += (s, e) =>
                        {
                            RemoveAutomationPoint(track, pt);
                            DrawTimeline();
                            if (audioEngine.IsPlaying) RebuildAudioGraph();
                            e.Handled = true;
                        };
                        TracksCanvas.Children.Add(dot);
                    }
                }
            }
        }

        /// <summary>
        /// What of each clip shows on the timeline: on each track, a later clip covers an earlier
        /// one wherever they overlap, cut by the same SnapshotBuilder.GetRenderedClips that decides
        /// what is heard. A clip left whole comes back as the same object, so reference checks
        /// such as the one against the recording clip still hold; a cut clip comes back as its
        /// visible pieces, each with the clip's id, and a covered clip not at all.
        /// </summary>
        private List<PlaylistClip> GetVisualClips(List<PlaylistClip> clips)
        {
            // Clips are cut per track, because overlap only matters within a track, with the tempo
            // held to at least 1. The pieces keep their clip's id, so a lookup gathers them back
            // per clip.
            var pieces = clips.GroupBy(c => c.TrackId)
                .SelectMany(g => SnapshotBuilder.GetRenderedClips(g.ToList(), Math.Max(1, project.TempoBpm)))
                .ToLookup(p => p.Id);

            // The list order is kept, so later clips are still drawn last.
            var visual = new List<PlaylistClip>();
            foreach (var clip in clips)
            {
                var parts = pieces[clip.Id].OrderBy(p => p.StartBar).ToList();
                // A clip counts as whole when exactly one piece matches its start and length to
                // within 0.001 bars.
                bool whole = parts.Count == 1
                    && Math.Abs(parts[0].StartBar - clip.StartBar) < 0.001
                    && Math.Abs(parts[0].LengthBars - clip.LengthBars) < 0.001;
                if (whole) visual.Add(clip);
                else visual.AddRange(parts);
            }
            return visual;
        }

        // Peaks kept per second of source audio in waveformCache. Each point's X is its time in
        // seconds and Y the loudest sample of that slice, 0 to 1.
        private const int WaveformPeaksPerSecond = 200;

        /// <summary>
        /// Returns null for a non-positive size or window, a file that can't be decoded, or a
        /// window that holds no peaks.
        /// </summary>
        private FrameworkElement? CreateWaveform(string path, double width, double height, double offsetSeconds, double windowSeconds)
        {
            if (width <= 0 || height <= 0 || windowSeconds <= 0) return null;

            // A file is decoded once; later draws at any zoom or offset take their window from the
            // cached peaks.
            if (!waveformCache.TryGetValue(path, out var peaks))
            {
                // A failed read is not cached, so the file is tried again on the next draw.
                peaks = ReadWaveformPeaks(path);
                if (peaks == null) return null;
                waveformCache[path] = peaks;
            }

            // Converts the window to peak indices. For example, an offset of 1.5 s and a window of
            // 4 s give indices 300 to 1100, with the end clipped to the last peak.
            int first = Math.Max(0, (int)Math.Floor(offsetSeconds * WaveformPeaksPerSecond));
            int last = Math.Min(peaks.Count - 1, (int)Math.Ceiling((offsetSeconds + windowSeconds) * WaveformPeaksPerSecond));
            double mid = height / 2;

            // The upper edge runs left to right. Peaks that fall on the same pixel column are
            // folded into the loudest of them.
            var upper = new List<Point>();
            for (int i = first; i <= last; i++)
            {
                // Maps the peak's time to a pixel inside the clip. A peak of 1 reaches the top,
                // and silence sits on the middle line.
                double x = (peaks[i].X - offsetSeconds) / windowSeconds * width;
                double y = mid - peaks[i].Y * mid;
                // A smaller y means a louder peak, so only a louder one replaces the point already
                // in that column.
                if (upper.Count > 0 && (int)upper[^1].X == (int)x)
                {
                    if (y < upper[^1].Y) upper[^1] = new Point(upper[^1].X, y);
                    continue;
                }
                upper.Add(new Point(x, y));
            }
            if (upper.Count == 0) return null;

            // The lower edge mirrors the upper one about the middle and runs back, closing the
            // shape.
            var outline = new PointCollection(upper.Count * 2);
            foreach (var p in upper) outline.Add(p);
            // Mirroring uses height minus y, so the shape is symmetric about the middle line.
            for (int i = upper.Count - 1; i >= 0; i--) outline.Add(new Point(upper[i].X, height - upper[i].Y));

            // The polygon is sized to the waveform area and anchored top-left so its points map
            // straight to pixels.
            return new Polygon
            {
                Points = outline,
                Fill = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255)),
                Width = width,
                Height = height,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
        }

        /// <summary>
        /// Decodes a file into WaveformPeaksPerSecond peaks per second, taken over all channels.
        /// Returns null when the file can't be read or holds no audio.
        /// </summary>
        private static PointCollection? ReadWaveformPeaks(string path)
        {
            try
            {
                // NAudio's AudioFileReader delivers samples as floats with the channels
                // interleaved.
                using var reader = new NAudio.Wave.AudioFileReader(path);
                int channels = Math.Max(1, reader.WaveFormat.Channels);
                // This can be fractional. At 44100 Hz, each peak covers 220.5 frames, and the
                // comparison below spreads the half frames evenly.
                double framesPerPeak = reader.WaveFormat.SampleRate / (double)WaveformPeaksPerSecond;
                var points = new PointCollection();
                var buffer = new float[4096 * channels];
                long frame = 0;
                int channel = 0;
                float peak = 0;
                int n;
                while ((n = reader.Read(buffer)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        float a = Math.Abs(buffer[i]);
                        if (a > peak) peak = a;
                        // A frame is counted only after one sample from every channel, so each
                        // peak covers all channels.
                        if (++channel < channels) continue;
                        channel = 0;
                        frame++;
                        // Peak k covers the frames from k to k + 1 times framesPerPeak, so point k
                        // sits at k / WaveformPeaksPerSecond seconds whatever the sample rate.
                        if (frame >= (points.Count + 1) * framesPerPeak)
                        {
                            // The peak's X is its index divided by 200, in seconds. Y is capped at
                            // 1.
                            points.Add(new Point(points.Count / (double)WaveformPeaksPerSecond, Math.Min(1f, peak)));
                            peak = 0;
                        }
                    }
                }
                // The last, partial slice still gets its point.
                if (frame > points.Count * framesPerPeak)
                    points.Add(new Point(points.Count / (double)WaveformPeaksPerSecond, Math.Min(1f, peak)));
                // A file that yields no frames returns null rather than an empty collection.
                return points.Count > 0 ? points : null;
            }
            catch { return null; }
        }
    }
}
