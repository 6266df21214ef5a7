/*
 * Turns pointer gestures on the timeline canvas into edits: dragging automation points, and moving
 * or resizing clips. It also rebuilds the whole track area. A press records the starting state in
 * shared fields and captures the mouse. Move handlers only reposition the captured element or
 * model point. For clips, the release handler reads the border's final left, top or width back
 * into bar, track and length, slices clips it now covers, and redraws. DrawTimeline clears and
 * recreates every canvas child, so the press handlers restyle existing borders instead of
 * redrawing while a border holds the capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using NAudio.Wave;
using EVDELOR.Engine;

namespace EVDELOR;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only an ellipse whose Tag is an AutomationPoint starts a drag. The owning track is looked up
    /// once and kept for the move handler. The capture keeps move and release events on this
    /// ellipse even when the pointer leaves it. Marking the event handled stops it reaching the
    /// canvas or clip handlers.
    /// </summary>
    private void AutomationPoint_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Ellipse ellipse && ellipse.Tag is AutomationPoint point)
        {
            _isDraggingAutomation = true;
            _activeAutomationPoint = point;
            _activeAutomationTrack = TrackOwningPoint(point);
            ellipse.CaptureMouse();
            e.Handled = true;
        }
    }

    private void AutomationPoint_MouseMove(object sender, MouseEventArgs e)
    {
        // Nothing happens unless a point drag is active and both its point and track are still
        // set.
        if (!_isDraggingAutomation || _activeAutomationPoint == null || _activeAutomationTrack == null)
            return;

        // A move that arrives after the left button is up changes nothing.
        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        Point pos = e.GetPosition(TracksCanvas);

        // Rows are stacked in project order, each TrackHeight tall, so the track's index gives the
        // top of its row on the canvas.
        double trackTop = project.Tracks.IndexOf(_activeAutomationTrack) * TrackHeight;

        // X
        double rawBar = (pos.X - HeaderWidth) / BarWidth + 1.0;
        // Bars are 1-based, so the left edge of the content area is bar 1. The bar is rounded to
        // the nearest multiple of SnapStep and kept at or after bar 1. For example, with a
        // SnapStep of 0.5 a rawBar of 3.3 becomes 3.5, and a rawBar of 0.6 becomes 1.
        double snappedBar = Math.Max(1, Math.Round(rawBar / SnapStep) * SnapStep);
        _activeAutomationPoint.Bar = snappedBar;

        // Y (invert)
        double localY = pos.Y - trackTop;
        // The point's value maps onto a 60-pixel band of the row. A localY of 70 gives 0 and a
        // localY of 10 gives 1, so 40 gives 0.5. Positions outside the band are clamped to the
        // ends.
        double normalized = Math.Clamp((70 - localY) / 60, 0, 1);

        var availableRange = LaneRange(_activeAutomationTrack);
        // The normalized position is spread linearly across the lane's range. For a range of 0 to
        // 2, a normalized value of 0.5 gives 1.
        _activeAutomationPoint.Value = availableRange.Min + (float)normalized * (availableRange.Max - availableRange.Min);

        // The whole timeline is redrawn so the moved point and its lane follow the pointer.
        DrawTimeline();
    }

    /// <summary>
    /// Clears all three drag fields and releases the capture. The audio graph is rebuilt only while
    /// playing, so playback picks up the edited automation.
    /// </summary>
    private void AutomationPoint_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDraggingAutomation)
        {
            _isDraggingAutomation = false;
            _activeAutomationPoint = null;
            _activeAutomationTrack = null;

            if (sender is Ellipse ellipse)
                ellipse.ReleaseMouseCapture();

            if (audioEngine.IsPlaying)
                RebuildAudioGraph();

            e.Handled = true;
        }
    }
    /// <summary>
    /// A double-click opens a MIDI clip in the piano roll or renames an audio clip. A single press
    /// updates the track and clip selection, then starts a move gesture through BeginClipGesture.
    /// </summary>
    private void Clip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border)
            return;

        // On a row that shows its automation lane the click is left unhandled, so it bubbles to
        // TracksCanvas, which hands it to the lane.
        int row = (int)(e.GetPosition(TracksCanvas).Y / TrackHeight);
        // The row comes from the pointer's height; a press below the last track has no row and
        // goes on normally.
        if (row < project.Tracks.Count && project.Tracks[row].ShowAutomation)
            return;

        // The second press of a double-click takes this branch and returns before any drag starts.
        if (e.ClickCount == 2)
        {
            string? clipId = border.Tag as string;
            if (clipId != null)
            {
                var clip = project.Clips.FirstOrDefault(c => c.Id == clipId);
                if (clip != null)
                {
                    if (clip.IsMidi)
                    {
                        // Double-click opens piano roll
                        selectedMidiClipId = clip.Id;
                        _showPluginEditor = false;
                        _isMasterPluginEditor = false;
                        UpdateBottomPanel();
                    }
                    else
                    {
                        // Double-click renames audio clip
                        PushUndo();
                        // The undo entry is pushed before the dialog, so one is recorded even when
                        // the dialog is cancelled or returns a blank name.
                        string? newName = ShowInputDialog("Rename Clip", clip.Name);
                        if (!string.IsNullOrWhiteSpace(newName))
                        {
                            clip.Name = newName.Trim();
                            DrawTimeline(); // Refreshes the visual naming text label
                        }
                    }
                }
            }
            // Both double-click outcomes end here without capturing the mouse.
            e.Handled = true;
            return;
        }

        // Undo is pushed before the gesture, so a single undo restores the clip's place from
        // before the move. It is pushed even when the press ends without moving.
        PushUndo();

        activeClipBorder = border;

        activeClipId = border.Tag?.ToString();

        // An id that matches no clip stops here, before any capture or selection change.
        var draggedClip = project.Clips.Find(c => c.Id == activeClipId);
        if (draggedClip == null)
            return;

        // Pressing a clip on another track selects that track. Headers are restyled in place
        // rather than redrawn, so the border about to be captured stays on the canvas.
        if (selectedTrackId != draggedClip.TrackId)
        {
            selectedTrackId = draggedClip.TrackId;
            _isMasterPluginEditor = false;          // switching tracks exits the master editor
            UpdateTrackHeaderSelection();
        }

        if (!draggedClip.IsMidi)
        {
            _lastUsedAudioSourcePath = draggedClip.SourcePath;
        }

        // Pressing an audio clip while a MIDI clip is open closes the piano roll.
        if (!draggedClip.IsMidi && selectedMidiClipId != null)
        {
            selectedMidiClipId = null;
            _showPluginEditor = false;
            _isMasterPluginEditor = false;          // switching tracks exits the master editor
            UpdateBottomPanel();
        }

        var modifiers = Keyboard.Modifiers;
        bool ctrl = (modifiers & ModifierKeys.Control) != 0;
        bool shift = (modifiers & ModifierKeys.Shift) != 0;

        // Ctrl toggles this clip in the selection. Shift adds it. A plain press makes it the only
        // selected clip.
        if (ctrl)
        {
            if (selectedClipIds.Contains(draggedClip.Id))
                selectedClipIds.Remove(draggedClip.Id);
            else
                selectedClipIds.Add(draggedClip.Id);
        }
        else if (shift)
        {
            selectedClipIds.Add(draggedClip.Id);
        }
        else
        {
            selectedClipIds.Clear();
            selectedClipIds.Add(draggedClip.Id);
        }

        // Restyles the existing borders instead of calling DrawTimeline, which would replace the
        // border being captured.
        HighlightClip(activeClipId);

        BeginClipGesture(border, draggedClip, e, resizing: false);
    }

    // The starting values are recorded here so the move handler can compute positions from the
    // drag origin. The clip's border takes the capture, so its move and release handlers see the
    // whole drag or resize, and Clip_MouseLeftButtonUp releases it.
    private void BeginClipGesture(Border border, PlaylistClip clip, MouseButtonEventArgs e, bool resizing)
    {
        // The origin is taken in TracksCanvas coordinates, the same space Clip_MouseMove measures
        // in, so deltas are pure pointer travel.
        dragStartPoint = e.GetPosition(TracksCanvas);
        initialClipStartBar = clip.StartBar;
        initialClipLength = clip.LengthBars;
        // If the clip's track is not found, FindIndex gives -1. The clamp in Clip_MouseMove then
        // keeps the row within the track list.
        initialTrackIndex = project.Tracks.FindIndex(t => t.Id == clip.TrackId);

        // Exactly one of the two gesture flags is set, and it picks the branch in the move and
        // release handlers.
        isDraggingClip = !resizing;
        isResizingClip = resizing;

        border.CaptureMouse();
        e.Handled = true;
    }

    private void ResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The handle's Tag carries the clip id. Resizing leaves the clip and track selection
        // unchanged.
        if (sender is not Border handle || handle.Tag is not string clipId)
            return;

        // The clip must exist and the handle must sit in a Grid inside a Border, or no resize
        // starts.
        var clip = project.Clips.FirstOrDefault(c => c.Id == clipId);
        // The handle sits in the grid of the clip's own border, and that border is what gets
        // resized.
        if (clip == null || handle.Parent is not Grid grid || grid.Parent is not Border border)
            return;

        // Undo is pushed before the resize starts, so one undo restores the length from before it.
        PushUndo();
        // The clip's border, not the handle, becomes the active element and takes the capture.
        activeClipBorder = border;
        activeClipId = clipId;

        BeginClipGesture(border, clip, e, resizing: true);
    }

    /// <summary>
    /// Only updates the captured border's size or place. The model is left untouched until release,
    /// so a gesture's result comes from the border alone.
    /// </summary>
    private void Clip_MouseMove(object sender, MouseEventArgs e)
    {
        if ((!isDraggingClip && !isResizingClip) || activeClipBorder == null)
            return;

        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        Point pos = e.GetPosition(TracksCanvas);
        // The horizontal travel since the press is measured in bars. Moving 1.5 BarWidth to the
        // right gives 1.5.
        double deltaBars = (pos.X - dragStartPoint.X) / BarWidth;

        if (isResizingClip)
        {
            // Only the width changes, snapped to the grid with the same quarter-bar floor that
            // Clip_MouseLeftButtonUp applies when it reads the width back as the length.
            double lengthBars = Math.Max(0.25, Math.Round((initialClipLength + deltaBars) / SnapStep) * SnapStep);
            // For example, with an initial length of 2, a travel of 1.3 and a SnapStep of 0.5: 3.3
            // / 0.5 = 6.6, which rounds to 7, giving a width of 3.5 bars.
            activeClipBorder.Width = lengthBars * BarWidth;
            return;
        }

        // The clip follows the pointer from where it was grabbed: its start is snapped to the grid
        // and never goes before bar 1, and it changes row in whole TrackHeight steps within the
        // track list. Clip_MouseLeftButtonUp turns this left and top back into bar and track.
        double startBar = Math.Max(1.0, Math.Round((initialClipStartBar + deltaBars) / SnapStep) * SnapStep);
        // Vertical travel is rounded to whole rows. A drop of 1.6 TrackHeight moves the clip two
        // rows down, and the clamp stops it at the first or last track.
        int trackIndex = Math.Clamp(initialTrackIndex + (int)Math.Round((pos.Y - dragStartPoint.Y) / TrackHeight), 0, project.Tracks.Count - 1);

        // This is the inverse of the bar formula: bar 1 sits at HeaderWidth. Clip borders sit 10
        // pixels below their row's top, and the release handler subtracts those 10 again.
        Canvas.SetLeft(activeClipBorder, HeaderWidth + (startBar - 1.0) * BarWidth);
        Canvas.SetTop(activeClipBorder, trackIndex * TrackHeight + 10);
        // The dragged clip is lifted above the others it passes over.
        Panel.SetZIndex(activeClipBorder, 1);
    }

    /// <summary>
    /// Writes the gesture's result into the clip, releases the capture, clears the gesture flags,
    /// redraws, and rebuilds the audio graph while playing.
    /// </summary>
    private void Clip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (activeClipBorder == null || activeClipId == null)
            return;

        var draggedClip = project.Clips.Find(c => c.Id == activeClipId);
        // A press and release without a move leaves the clip as it was: the border of a partly
        // covered clip is drawn at its visible piece, not at the clip's start and length.
        if (draggedClip != null && e.GetPosition(TracksCanvas) != dragStartPoint)
        {
            // When the pointer ends exactly where it was pressed, this whole block is skipped and
            // the model keeps its values.
            if (isResizingClip)
            {
                // The length is read back from the border's width. A width of 3.5 BarWidth gives
                // 3.5 bars, and lengths never go below a quarter bar. A resize does not slice
                // clips it grows over.
                draggedClip.LengthBars = Math.Max(0.25, Math.Round(activeClipBorder.Width / BarWidth / SnapStep) * SnapStep);
            }
            else if (isDraggingClip)
            {
                double rawLeft = Canvas.GetLeft(activeClipBorder);
                double rawTop = Canvas.GetTop(activeClipBorder);

                // The border's left is turned back into a 1-based bar, snapped again and kept at
                // or after bar 1.
                double snappedStartBar = Math.Max(1.0, Math.Round(((rawLeft - HeaderWidth) / BarWidth + 1.0) / SnapStep) * SnapStep);

                // Subtracting the 10-pixel row offset before dividing maps the border's top back
                // to its row index.
                int snappedTrackIndex = (int)Math.Round((rawTop - 10.0) / TrackHeight);

                snappedTrackIndex = Math.Clamp(snappedTrackIndex, 0, project.Tracks.Count - 1);

                string snappedTrackId = project.Tracks[snappedTrackIndex].Id;

                // A 0.01-bar tolerance keeps the round trip through pixels from counting as a
                // move.
                bool timeOrTrackChanged = Math.Abs(snappedStartBar - draggedClip.StartBar) > 0.01 || snappedTrackId != draggedClip.TrackId;

                draggedClip.StartBar = snappedStartBar;
                draggedClip.TrackId = snappedTrackId;

                // If position changed, slice underlying clips where this clip now sits
                if (timeOrTrackChanged)
                    SliceUnderlyingClips(draggedClip);

                // Removing and re-adding puts the moved clip at the end of project.Clips, after
                // the clips it was dropped on.
                project.Clips.Remove(draggedClip);
                project.Clips.Add(draggedClip);
            }
        }

        // The capture is released and the flags are cleared even when the clip was not found.
        activeClipBorder.ReleaseMouseCapture();
        activeClipBorder = null;
        isDraggingClip = false;
        isResizingClip = false;

        // The redraw rebuilds every border from the model, which also drops the z-index the drag
        // raised.
        DrawTimeline();

        if (audioEngine.IsPlaying)
            RebuildAudioGraph();

        e.Handled = true;
    }

    /// <summary>
    /// When a clip is dropped on top of existing clips on the same track, slices
    /// those underlying clips:
    /// - Fully covered by new clip → deleted
    /// - New clip cuts the right side of underlying → underlying truncated at the end
    /// - New clip cuts the left side of underlying → underlying shifted right + source offset advanced
    /// - New clip cuts the middle → underlying split into two halves
    /// When splitting, MIDI notes are divided between the two halves.
    /// </summary>
    private void SliceUnderlyingClips(PlaylistClip topClip)
    {
        // Overlap is strict: clips that only touch the top clip's edges are left alone. With a top
        // clip at bar 5 of length 2, a clip from bar 3 to 5 is not picked, but one from bar 3 to 6
        // is.
        var underlyingClips = project.Clips
            .Where(c => c.TrackId == topClip.TrackId && c.Id != topClip.Id)
            .Where(c => c.StartBar < topClip.StartBar + topClip.LengthBars &&
                        c.StartBar + c.LengthBars > topClip.StartBar)
            .ToList();

        if (!underlyingClips.Any()) return;

        // A bar is four beats of 60 / TempoBpm seconds, so 120 BPM gives 2 seconds per bar.
        double secondsPerBar = 240.0 / project.TempoBpm;
        // Deletions and new right halves are gathered here and applied to project.Clips once every
        // overlap has been handled.
        var toDelete = new List<PlaylistClip>();
        var toAdd = new List<PlaylistClip>();

        foreach (var underlying in underlyingClips)
        {
            double origStart = underlying.StartBar;
            double origEnd = underlying.StartBar + underlying.LengthBars;
            // Source seconds a bar of this clip covers at its warp speed. A reversed clip plays
            // its source span backwards, so a piece's source starts as far into the span as the
            // piece ends before the clip's end, as SnapshotBuilder.GetRenderedClips counts it.
            double sourcePerBar = secondsPerBar * WarpMath.PlaybackSpeed(underlying.Warp, underlying.OriginalBpm, project.TempoBpm);
            // The covered span is the intersection of the two clips' bar ranges. The cases below
            // compare its ends with the underlying clip's ends, allowing 0.001 bar of error.
            double newStart = topClip.StartBar;
            double newEnd = topClip.StartBar + topClip.LengthBars;

            double overlapStart = Math.Max(origStart, newStart);
            double overlapEnd = Math.Min(origEnd, newEnd);

            // Case 1: fully covered — delete entirely
            if (overlapStart <= origStart + 0.001 && overlapEnd >= origEnd - 0.001)
            {
                // A fully covered clip is also dropped from the selection, so no selected id
                // points at a deleted clip.
                toDelete.Add(underlying);
                selectedClipIds.Remove(underlying.Id);
                continue;
            }

            // Case 2: new clip covers the left portion of underlying (cuts the start)
            if (overlapStart <= origStart + 0.001 && overlapEnd < origEnd - 0.001)
            {
                // Example: the underlying clip spans bars 3 to 7 and the top clip ends at bar 5,
                // so cutBars = 2; at 2 s per bar the source offset grows by 4 s (a reversed clip's
                // stays) and the clip becomes bars 5 to 7.
                double cutBars = overlapEnd - origStart;
                underlying.SourceOffsetSeconds += (underlying.IsReversed ? 0 : cutBars) * sourcePerBar;
                underlying.StartBar = overlapEnd;
                underlying.LengthBars -= cutBars;
                underlying.FadeInSeconds = 0; // no fade needed, boundary is mid-clip
                // Notes are clip-relative: those that end before the cut go, one crossing it is
                // trimmed to start there, and the rest move left by the cut.
                if (underlying.IsMidi)
                {
                    // For example, with cutBars = 2: a note at 1 of length 0.5 ends at 1.5 and is
                    // removed. A note at 1.5 of length 1 is trimmed to start at 2 with length 0.5,
                    // then shifted to 0. A note at 3 moves to 1.
                    underlying.MidiNotes.RemoveAll(n => n.StartBar + n.LengthBars <= cutBars);
                    foreach (var n in underlying.MidiNotes)
                    {
                        if (n.StartBar < cutBars) { n.LengthBars -= cutBars - n.StartBar; n.StartBar = cutBars; }
                        n.StartBar -= cutBars;
                    }
                }
                continue;
            }

            // Case 3: new clip covers the right portion of underlying (cuts the end)
            if (overlapStart > origStart + 0.001 && overlapEnd >= origEnd - 0.001)
            {
                // Only the length shrinks; the start and source offset are unchanged because the
                // remaining audio still begins where it did, unless the clip plays reversed.
                if (underlying.IsReversed) underlying.SourceOffsetSeconds += (origEnd - overlapStart) * sourcePerBar;
                // A reversed clip's remaining piece ends before the clip's old end, so its source
                // begins further into the span. For a clip from bar 3 to 7 cut at 6, the offset
                // grows by one bar of source and the length becomes 3.
                underlying.LengthBars = overlapStart - origStart;
                // The new end is a cut, so the old fade-out no longer applies to it.
                underlying.FadeOutSeconds = 0;
                continue;
            }

            // Case 4: new clip cuts the middle — split the original into two halves
            if (overlapStart > origStart + 0.001 && overlapEnd < origEnd - 0.001)
            {
                // Right half becomes a new clip
                double rightLength = origEnd - overlapEnd;
                // For example, with a clip spanning bars 2 to 10 and a top clip at 4 to 6: the
                // right half covers 6 to 10 with length 4. Unless reversed, its source offset
                // grows by 4 bars of source. It keeps the original fade-out and gets no fade-in.
                var rightHalf = new PlaylistClip
                {
                    TrackId = underlying.TrackId,
                    Name = underlying.Name,
                    StartBar = overlapEnd,
                    LengthBars = rightLength,
                    SourcePath = underlying.SourcePath,
                    SourceOffsetSeconds = underlying.SourceOffsetSeconds + (underlying.IsReversed ? 0 : overlapEnd - origStart) * sourcePerBar,
                    FadeInSeconds = 0,
                    FadeOutSeconds = underlying.FadeOutSeconds,
                    IsMidi = underlying.IsMidi,
                    OriginalBpm = underlying.OriginalBpm,
                    Warp = underlying.Warp,
                    IsReversed = underlying.IsReversed
                };

                // Left half stays as the original (shortened)
                if (underlying.IsReversed) underlying.SourceOffsetSeconds += (origEnd - overlapStart) * sourcePerBar;
                // The left half keeps its start and covers 2 to 4 in the example. If reversed, its
                // offset grows by the 6 bars between its new end and the old end, while the right
                // half keeps the old offset.
                underlying.LengthBars = overlapStart - origStart;
                underlying.FadeOutSeconds = 0;

                // Handle MIDI notes: split notes between the two halves
                if (underlying.IsMidi)
                {
                    // Note times are clip-relative. leftMaxBars is where the left half ends and
                    // rightStartOffset is where the right half begins, both measured from the
                    // original start.
                    var leftNotes = new List<MidiNote>();
                    var rightNotes = new List<MidiNote>();
                    double leftMaxBars = overlapStart - origStart;
                    double rightStartOffset = overlapEnd - origStart;

                    // Notes wholly in the left half are kept as they are. Notes wholly in the
                    // right half are copied and shifted left by rightStartOffset. A note crossing
                    // a boundary is split into the pieces that fall inside each half. Notes lying
                    // only in the covered gap are dropped. With leftMaxBars 2 and rightStartOffset
                    // 4, a note from 1 to 5 becomes 1 to 2 on the left and 0 to 1 on the right,
                    // and a note from 2.5 to 3.5 is dropped.
                    foreach (var n in underlying.MidiNotes)
                    {
                        double nStart = n.StartBar;
                        double nEnd = nStart + n.LengthBars;

                        if (nEnd <= leftMaxBars)
                        {
                            leftNotes.Add(n);
                        }
                        else if (nStart >= rightStartOffset)
                        {
                            var rn = new MidiNote
                            {
                                Pitch = n.Pitch,
                                Velocity = n.Velocity,
                                StartBar = nStart - rightStartOffset,
                                LengthBars = n.LengthBars
                            };
                            rightNotes.Add(rn);
                        }
                        else
                        {
                            // straddling the split
                            if (nStart < leftMaxBars)
                            {
                                var ln = new MidiNote
                                {
                                    Pitch = n.Pitch,
                                    Velocity = n.Velocity,
                                    StartBar = nStart,
                                    LengthBars = leftMaxBars - nStart
                                };
                                leftNotes.Add(ln);
                            }
                            if (nEnd > rightStartOffset)
                            {
                                double rStart = Math.Max(nStart, rightStartOffset);
                                var rn = new MidiNote
                                {
                                    Pitch = n.Pitch,
                                    Velocity = n.Velocity,
                                    StartBar = rStart - rightStartOffset,
                                    LengthBars = nEnd - rStart
                                };
                                rightNotes.Add(rn);
                            }
                        }
                    }

                    underlying.MidiNotes = leftNotes;
                    rightHalf.MidiNotes = rightNotes;
                }

                toAdd.Add(rightHalf);
                // The new right half joins the selection.
                selectedClipIds.Add(rightHalf.Id);
            }
        }

        foreach (var clip in toDelete)
            project.Clips.Remove(clip);

        foreach (var clip in toAdd)
            project.Clips.Add(clip);
    }

    /// <summary>
    /// Empties TracksCanvas and rebuilds it in order: size, background, row dividers, track headers
    /// with their buttons, then ruler, grid, clips and playhead. Every call creates fresh elements
    /// and handlers, so references to old canvas children are no longer on the canvas afterwards.
    /// </summary>
    private void DrawTimeline()
    {
        TracksCanvas.Children.Clear();
        // The content spans at least 32 bars, or the furthest clip end plus 8 bars. A clip ending
        // at bar 40 gives 48.
        double contentBars = 32.0;
        
        if (project.Clips.Count > 0)
        {
            contentBars = Math.Max(contentBars, project.Clips.Max(c => c.StartBar + c.LengthBars) + 8.0);
        }
        
        double horizontalWidth = HeaderWidth + contentBars * BarWidth + 200.0;
        double minTimelineWidth = 2000.0;
        // The width is at least 2000 pixels, or 500 more than the visible viewport once it is
        // known.
        if (TimelineScroll != null && TimelineScroll.ViewportWidth > 0.0)
        {
            minTimelineWidth = Math.Max(minTimelineWidth, TimelineScroll.ViewportWidth + 500.0);
        }
        
        double timelineWidth = Math.Max(horizontalWidth, minTimelineWidth);
        double verticalHeight = Math.Max(400.0, project.Tracks.Count * TrackHeight);
        // Before layout the height can be zero or NaN, so 400 is used then.
        double viewportHeight = ((TimelineScroll != null) ? TimelineScroll.ActualHeight : 400.0);
        if (double.IsNaN(viewportHeight) || viewportHeight <= 0.0)
        {
            viewportHeight = 400.0;
        }
        
        double timelineHeight = Math.Max(verticalHeight, viewportHeight);
        
        // The grid and the canvas get the same size so their content lines up.
        TimelineGrid.Width = timelineWidth;
        TimelineGrid.Height = timelineHeight;
        TracksCanvas.Width = timelineWidth;
        TracksCanvas.Height = timelineHeight;

        // The background is added first so all later children sit above it, and it takes no hit
        // tests.
        Rectangle background = new Rectangle
        {
            Width = timelineWidth,
            Height = timelineHeight,
            Fill = (Brush)Application.Current.Resources["WindowBackground"],
            IsHitTestVisible = false
        };
        TracksCanvas.Children.Add(background);
        
        // Each divider is drawn along the bottom edge of its track's row.
        for (int i = 0; i < project.Tracks.Count; i++)
        {
            double y = i * TrackHeight;

            Line rowDivider = new Line
            {
                X1 = 0.0,
                Y1 = y + TrackHeight,
                X2 = timelineWidth,
                Y2 = y + TrackHeight,
                Stroke = (Brush)Application.Current.Resources["BorderColor"],
                StrokeThickness = 1.0,
                IsHitTestVisible = false
            };
            TracksCanvas.Children.Add(rowDivider);
        }
        
        for (int i = 0; i < project.Tracks.Count; i++)
        {
            PlaylistTrack track = project.Tracks[i];
            double y = i * TrackHeight;
            // The header styling here must match UpdateTrackHeaderSelection, which finds headers
            // by their HeaderWidth × TrackHeight size and reads the track id from Tag. No header
            // shows as selected while the master plugin editor is open.
            bool isSelectedTrack = track.Id == selectedTrackId && !_isMasterPluginEditor;
            Color trackColor = ThemeManager.GetTrackColor(track.Color);

            Border header = new Border
            {
                Width = HeaderWidth,
                Height = TrackHeight,
                Background = isSelectedTrack
                    ? new SolidColorBrush(Color.FromRgb(35, 30, 50))
                    : (Brush)Application.Current.Resources["ControlBackground"],
                BorderBrush = isSelectedTrack
                    ? new SolidColorBrush(Color.FromRgb(123, 72, 255))
                    : (Brush)Application.Current.Resources["BorderColor"],
                BorderThickness = isSelectedTrack
                    ? new Thickness(0, 0, 2, 0)
                    : new Thickness(0, 0, 1, 0),
                Tag = track.Id,
                Cursor = Cursors.Hand
            };
            header.MouseLeftButtonDown += TrackHeader_MouseLeftButtonDown;
            header.MouseRightButtonDown += TrackHeader_MouseRightButtonDown;

            Grid headerGrid = new Grid();
            // Three columns: a 6-pixel colour stripe, the name and toggles, and auto-sized action
            // buttons.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border colorBar = new Border
            {
                Background = new SolidColorBrush(trackColor),
                CornerRadius = new CornerRadius(3, 0, 0, 3),
                Margin = new Thickness(0, 4, 0, 4)
            };
            Grid.SetColumn(colorBar, 0);
            headerGrid.Children.Add(colorBar);

            Grid headerInner = new Grid();
            headerInner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            headerInner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackPanel titlePanel = new StackPanel
            {
                Margin = new Thickness(10, 8, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            titlePanel.Children.Add(new TextBlock
            {
                Text = track.Name,
                Foreground = (Brush)Application.Current.Resources["TextPrimary"],
                FontWeight = FontWeights.Bold,
                FontSize = 11.0,
                MaxWidth = 80,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            if (track.IsMidi)
            {
                // The label names the synth for the "synth" instrument. Otherwise it shows the
                // sampler file's name, or "Piano" when no sampler path is set.
                string midiLabel = track.Instrument == "synth"
                    ? "EVDELOR Synth"
                    : string.IsNullOrEmpty(track.SamplerPath)
                        ? "Piano"
                        : System.IO.Path.GetFileName(track.SamplerPath);
                titlePanel.Children.Add(new TextBlock
                {
                    Text = "MIDI [" + midiLabel + "]",
                    Foreground = new SolidColorBrush(trackColor),
                    FontSize = 8.0,
                    FontWeight = FontWeights.Bold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 90
                });
            }

            Grid.SetRow(titlePanel, 0);
            headerInner.Children.Add(titlePanel);

            StackPanel togglePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 0, 0, 6),
                VerticalAlignment = VerticalAlignment.Bottom
            };

            // Mute and solo push undo, flip the flag, rebuild the audio graph so playback follows,
            // and redraw to show the new state. Each lambda captures the track of its own loop
            // pass.
            Border muteBtn = CreateTrackToggleButton("M", track.IsMuted,
                Color.FromRgb(255, 77, 77),
                (s, ev) =>
                {
                    PushUndo();
                    track.IsMuted = !track.IsMuted;
                    RebuildAudioGraph();
                    DrawTimeline();
                });

            Border soloBtn = CreateTrackToggleButton("S", track.IsSolo,
                Color.FromRgb(255, 215, 0),
                (s, ev) =>
                {
                    PushUndo();
                    track.IsSolo = !track.IsSolo;
                    RebuildAudioGraph();
                    DrawTimeline();
                });

            // FX opens this track's plugin editor without an undo entry. FX and A mark their
            // events handled, but M and S do not.
            Border fxBtn = CreateTrackToggleButton("FX", false,
                Color.FromRgb(123, 72, 255),
                (s, ev) =>
                {
                    selectedTrackId = track.Id;
                    _showPluginEditor = true;
                    _isMasterPluginEditor = false;
                    UpdateBottomPanel();
                    ev.Handled = true;
                });

            // The automation toggle only changes the display: no undo entry and no audio rebuild,
            // just a redraw to show or hide the lane.
            Border autoBtn = CreateTrackToggleButton(
                "A",
                track.ShowAutomation,
                Color.FromRgb(168, 85, 247),
                (s, ev) =>
                {
                    track.ShowAutomation = !track.ShowAutomation;
                    DrawTimeline();
                    ev.Handled = true;
                });

            autoBtn.ToolTip =
                "Automation lane";

            togglePanel.Children.Add(muteBtn);
            togglePanel.Children.Add(soloBtn);
            togglePanel.Children.Add(fxBtn);
            togglePanel.Children.Add(autoBtn);
            Grid.SetRow(togglePanel, 1);
            headerInner.Children.Add(togglePanel);

            Grid.SetColumn(headerInner, 1);
            headerGrid.Children.Add(headerInner);

            StackPanel actionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 6, 6, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var recordBtn = new Button
            {
                Width = 24, Height = 24,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Focusable = false,
                ToolTip = "Record on this track",
                Margin = new Thickness(0, 0, 4, 0)
            };
            var recordRing = new Ellipse
            {
                Width = 14, Height = 14,
                Stroke = new SolidColorBrush(Color.FromRgb(130, 130, 130)),
                StrokeThickness = 2,
                Fill = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            recordBtn.Content = recordRing;
            // The handler is an async lambda. Exceptions from selecting the track or toggling
            // recording are caught and shown as a warning instead of escaping it.
            recordBtn.Click += async (s, ev) =>
            {
                try
                {
                    selectedTrackId = track.Id;
                    UpdateTrackHeaderSelection();
                    await ToggleRecordingAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Recording", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                ev.Handled = true;
            };
            recordBtn.MouseEnter += (s, ev) => recordRing.Stroke = new SolidColorBrush(Color.FromRgb(255, 77, 77));
            recordBtn.MouseLeave += (s, ev) => recordRing.Stroke = new SolidColorBrush(Color.FromRgb(130, 130, 130));

            // The delete button carries the track id in its Tag for DeleteTrack_Click.
            var btnX = new Button
            {
                Content = "✕",
                Width = 20, Height = 20,
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                Background = Brushes.Transparent,
                Foreground = (Brush)Application.Current.Resources["TextSecondary"],
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Focusable = false,
                Tag = track.Id
            };
            btnX.Click += DeleteTrack_Click;
            btnX.MouseEnter += (s, ev) => btnX.Foreground = Brushes.Red;
            btnX.MouseLeave += (s, ev) => btnX.Foreground = (Brush)Application.Current.Resources["TextSecondary"];

            actionPanel.Children.Add(recordBtn);
            actionPanel.Children.Add(btnX);
            Grid.SetColumn(actionPanel, 2);
            headerGrid.Children.Add(actionPanel);

            header.Child = headerGrid;
            // Headers sit at the canvas's left edge, each at the top of its row.
            Canvas.SetTop(header, y);
            TracksCanvas.Children.Add(header);
        }
        DrawRuler();
        DrawGrid();
        DrawClips();
        // The playhead is placed again from the engine's current position, since the canvas was
        // just emptied.
        UpdatePlayheadPosition(audioEngine.PositionSeconds);
        
        // The ruler and loop translations are shifted by the current horizontal scroll so they
        // line up with the redrawn canvas.
        if (RulerTranslate != null && TimelineScroll != null)
        {
            RulerTranslate.X = -TimelineScroll.HorizontalOffset;
        }
        if (LoopTranslate != null && TimelineScroll != null)
        {
            LoopTranslate.X = -TimelineScroll.HorizontalOffset;
        }
    }

    /// <summary>
    /// Restyles headers in place instead of redrawing, which keeps a captured clip border alive
    /// during a press. A header is any canvas Border within 1 pixel of HeaderWidth × TrackHeight.
    /// Its colours must match those chosen in DrawTimeline.
    /// </summary>
    private void UpdateTrackHeaderSelection()
    {
        foreach (UIElement child in TracksCanvas.Children)
        {
            if (child is Border b && Math.Abs(b.Width - HeaderWidth) < 1.0 && Math.Abs(b.Height - TrackHeight) < 1.0)
            {
                bool isSelectedTrack = (b.Tag as string) == selectedTrackId && !_isMasterPluginEditor;
                b.Background = isSelectedTrack 
                    ? new SolidColorBrush(Color.FromRgb(35, 30, 50)) 
                    : (Brush)Application.Current.Resources["ControlBackground"];
                b.BorderBrush = isSelectedTrack 
                    ? new SolidColorBrush(Color.FromRgb(123, 72, 255)) 
                    : (Brush)Application.Current.Resources["BorderColor"];
                b.BorderThickness = isSelectedTrack 
                    ? new Thickness(0, 0, 2, 0) 
                    : new Thickness(0, 0, 1, 0);
            }
        }
    }

    private void HighlightClip(string? clipId)
    {
        // Collecting the project's clip ids lets the loop tell clip borders from headers, whose
        // Tags hold track ids.
        var clipIds = project.Clips.Select(c => c.Id).ToHashSet();
        foreach (UIElement child in TracksCanvas.Children)
        {
            // Clip borders are the canvas borders whose Tag is a clip id. The styling must stay in
            // step with the clip borders built in DrawClips: selected clips and the given clip get
            // the white 2 px border.
            if (child is Border b && b.Tag is string id && clipIds.Contains(id))
            {
                // The given clip is highlighted even when it is not selected. Unhighlighted clips
                // get a 1-pixel translucent black border.
                bool isHighlighted = selectedClipIds.Contains(id) || id == clipId;
                b.BorderBrush = isHighlighted ? Brushes.White : new SolidColorBrush(Color.FromArgb(80, 0, 0, 0));
                b.BorderThickness = new Thickness(isHighlighted ? 2 : 1);
            }
        }
    }
}
