/*
 * Edits one clip's MIDI notes as a grid of drum channels, 16 steps each, where a channel and a
 * note belong together only through their pitch. Channels come from the track's drum kit or, when
 * that is empty, from five defaults whose samples are looked up in the project library. The
 * constructor must build channels, then the grid, then load notes, because loading notes recolours
 * the step borders the grid creates. Toggling a step adds or removes a note in the clip and raises
 * the change callback. Adding a channel or dropping a sample onto one rewrites the track's drum
 * kit from the channel list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVDELOR
{
    public partial class StepSequencerWindow : Window
    {
        /// <summary>
        /// Steps and StepBorders are fixed at 16 entries, and BuildGrid, LoadNotes and ToggleStep
        /// index both of them up to _stepsCount.
        /// </summary>
        public class DrumChannel
        {
            public string Name { get; set; } = "Instrument";
            public string SamplePath { get; set; } = "";
            /// <summary>
            /// Notes with this pitch are shown on this channel's row.
            /// </summary>
            public int Pitch { get; set; } = 36;
            public bool[] Steps { get; set; } = new bool[16];
            public Border[] StepBorders { get; set; } = new Border[16];
        }

        private PlaylistTrack _track;
        private PlaylistProject _project;
        private PlaylistClip _clip;
        /// <summary>
        /// Raised after a step toggle or a sample drop, but not after a channel is added.
        /// </summary>
        private Action _onNotesChanged;
        private List<DrumChannel> _channels = new List<DrumChannel>();
        /// <summary>
        /// Each step lasts 4.0 / _stepsCount, which is 0.25 in StartBar units, so the 16 steps span
        /// 4.0.
        /// </summary>
        private int _stepsCount = 16;

        public StepSequencerWindow(PlaylistTrack track, PlaylistProject project, PlaylistClip clip, Action onNotesChanged)
        {
            InitializeComponent();
            _track = track;
            _project = project;
            _clip = clip;
            _onNotesChanged = onNotesChanged;
            
            // File drops are accepted anywhere on the window, and the drop position picks the
            // channel.
            AllowDrop = true;
            DragOver += StepSequencerWindow_DragOver;
            Drop += StepSequencerWindow_Drop;

            Title = "Channel Rack - " + track.Name;
            // InitializeChannels fills _channels, BuildGrid creates the borders, and only then can
            // LoadNotes colour them.
            InitializeChannels();
            BuildGrid();
            LoadNotes();
        }

        private void InitializeChannels()
        {
            // An existing kit keeps its pitches and paths, and each channel is named after its
            // sample's file name.
            if (_track.DrumKit != null && _track.DrumKit.Count > 0)
            {
                foreach (var drum in _track.DrumKit)
                {
                    _channels.Add(new DrumChannel
                    {
                        Name = System.IO.Path.GetFileNameWithoutExtension(drum.SamplePath),
                        SamplePath = drum.SamplePath,
                        Pitch = drum.Pitch
                    });
                }
            }
            else
            {
                string[] defaultNames = { "Kick", "Snare", "Clap", "Hi-Hat", "Open Hat" };
                int[] defaultPitches = { 36, 38, 39, 42, 46 };
                // The generated hi-hats decay faster as their number rises: HiHat_5 is the most
                // closed, HiHat_1 the most open.
                string[] sampleNames = { "Kick", "Snare", "Clap", "HiHat_5", "HiHat_1" };
                for (int i = 0; i < 5; i++)
                {
                    string sample = FindSampleInLibrary(sampleNames[i]);
                    _channels.Add(new DrumChannel { Name = defaultNames[i], SamplePath = sample, Pitch = defaultPitches[i] });
                }
                // The defaults are written back at once, so the track keeps them even if no step
                // is ever set.
                SyncDrumKit();
            }
        }

        /// <summary>
        /// Searches only the first library folder whose name contains "Drum Kit" or "808". It looks
        /// at the files of that folder's subfolders, not at files placed directly in it, and
        /// returns the first whose name contains the given text, ignoring case.
        /// </summary>
        private string FindSampleInLibrary(string name)
        {
            // Find in Library by simple file name
            var drumFolder = _project.LibraryFolders.FirstOrDefault(f => f.Name.Contains("Drum Kit") || f.Name.Contains("808"));
            if (drumFolder != null)
            {
                var file = drumFolder.SubFolders.SelectMany(s => s.Files).FirstOrDefault(f => f.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
                if (file != null) return file.FilePath;
            }
            // An empty path makes BuildGrid show the "Drag sound here" hint for that channel.
            return ""; 
        }

        /// <summary>
        /// Discards and rebuilds every row, so it is called again after any change to the channel
        /// list or to a channel's name or sample.
        /// </summary>
        private void BuildGrid()
        {
            ChannelsPanel.Children.Clear();
            
            foreach (var ch in _channels)
            {
                // 44 pixels plus top and bottom margins of 2 gives 48 pixels per row, the divisor
                // the drop handler uses to find a channel.
                Grid row = new Grid { Height = 44, Margin = new Thickness(0, 2, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Channel Controls
                Border controlBorder = new Border { Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)), CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 4, 8, 4) };
                var controlStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                
                Border colorDot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromRgb(0, 255, 128)), Margin = new Thickness(0, 0, 10, 0) };
                var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                textStack.Children.Add(new TextBlock { Text = ch.Name, Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.Bold });
                if (string.IsNullOrEmpty(ch.SamplePath))
                    textStack.Children.Add(new TextBlock { Text = "Drag sound here", Foreground = Brushes.Orange, FontSize = 8, ToolTip = "Drag from library" });
                
                controlStack.Children.Add(colorDot);
                controlStack.Children.Add(textStack);
                controlBorder.Child = controlStack;

                // Steps Grid
                Grid stepsGrid = new Grid { Margin = new Thickness(10, 0, 0, 0) };
                for (int i = 0; i < _stepsCount; i++)
                {
                    stepsGrid.ColumnDefinitions.Add(new ColumnDefinition());
                    Border step = new Border
                    {
                        Background = new SolidColorBrush(ch.Steps[i] ? Color.FromRgb(255, 100, 100) : Color.FromRgb(50, 50, 50)),
                        Margin = new Thickness(1),
                        CornerRadius = new CornerRadius(3),
                        Cursor = Cursors.Hand
                    };
                    
                    // Each handler captures its own copy of the index instead of the shared loop
                    // variable.
                    int stepIdx = i;
                    step.MouseLeftButtonDown += (s, e) => ToggleStep(ch, stepIdx);

                    Grid.SetColumn(step, i);
                    stepsGrid.Children.Add(step);
                    // BuildGrid replaces each channel's StepBorders but not its Steps, and each new
                    // border shows its step as on or off.
                    ch.StepBorders[i] = step;
                }

                Grid.SetColumn(controlBorder, 0);
                Grid.SetColumn(stepsGrid, 1);
                row.Children.Add(controlBorder);
                row.Children.Add(stepsGrid);
                ChannelsPanel.Children.Add(row);
            }
        }

        private void StepSequencerWindow_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops are offered as a copy, and anything else is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effects = DragDropEffects.Copy; else e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void StepSequencerWindow_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // An empty or missing file list ends the drop without changing anything.
                if (files == null || files.Length == 0) { e.Handled = true; return; }
                string path = files[0];
                // Only the first dropped file counts, and only a .wav or .mp3 extension is taken.
                if (path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    var pos = e.GetPosition(ChannelsPanel);
                    // For example, a drop at Y = 100 gives 100 / 48 = 2.08, truncated to 2, which
                    // is the third channel.
                    int channelIndex = (int)(pos.Y / 48);
                    if (channelIndex >= 0 && channelIndex < _channels.Count)
                    {
                        var ch = _channels[channelIndex];
                        ch.SamplePath = path;
                        ch.Name = System.IO.Path.GetFileNameWithoutExtension(path);
                        // The kit is synced before the rebuild so the track and the new row label
                        // agree, and the rebuild also drops the "Drag sound here" hint.
                        SyncDrumKit();
                        BuildGrid();
                        _onNotesChanged?.Invoke();
                    }
                }
            }
            e.Handled = true;
        }

        private void AddChannel_Click(object sender, RoutedEventArgs e)
        {
            // Each new channel takes pitch 36 plus the channel count, or the next pitch up that no
            // channel has, since channels and notes are matched by pitch.
            int pitch = 36 + _channels.Count;
            while (_channels.Any(c => c.Pitch == pitch)) pitch++;
            // With the five default pitches 36, 38, 39, 42 and 46, the search starts at 41, which
            // is free, so the new channel gets 41 and is named New Instrument 6.
            _channels.Add(new DrumChannel { Name = $"New Instrument {_channels.Count + 1}", Pitch = pitch });
            SyncDrumKit();
            BuildGrid();
        }
        
        /// <summary>
        /// Replaces the track's whole list with new entries that keep only pitch and sample path,
        /// and names are rebuilt from the file names when the window opens again.
        /// </summary>
        private void SyncDrumKit()
        {
            _track.DrumKit = _channels.Select(c => new TrackDrum { Pitch = c.Pitch, SamplePath = c.SamplePath }).ToList();
        }

        private void LoadNotes()
        {
            // A clip with no note list simply shows an empty grid.
            if (_clip.MidiNotes == null) return;
            double stepDuration = 4.0 / _stepsCount;

            foreach (var note in _clip.MidiNotes)
            {
                // Only the first channel with the note's pitch shows it, and notes with no
                // matching channel stay in the clip but are not displayed.
                var ch = _channels.FirstOrDefault(c => c.Pitch == note.Pitch);
                if (ch != null)
                {
                    // Rounds to the nearest step, so StartBar 1.1 gives 1.1 / 0.25 = 4.4, which is
                    // step 4. Math.Round rounds halves to even, so 0.125 gives 0.5 and lands on
                    // step 0, while notes at 4.0 or later give 16 or more and are skipped.
                    int stepIdx = (int)Math.Round(note.StartBar / stepDuration);
                    if (stepIdx >= 0 && stepIdx < _stepsCount)
                    {
                        ch.Steps[stepIdx] = true;
                        // Relies on BuildGrid having already filled StepBorders.
                        ch.StepBorders[stepIdx].Background = new SolidColorBrush(Color.FromRgb(255, 100, 100));
                    }
                }
            }
        }

        private void ToggleStep(DrumChannel ch, int stepIndex)
        {
            double stepDuration = 4.0 / _stepsCount;
            // For example, step 5 starts at 5 × 0.25 = 1.25.
            double startBar = stepIndex * stepDuration;
            int pitch = ch.Pitch;

            // A note matches when it has the channel's pitch and starts within 0.01 of the step
            // start, and only the first such note is removed.
            var existing = _clip.MidiNotes?.FirstOrDefault(n => Math.Abs(n.StartBar - startBar) < 0.01 && n.Pitch == pitch);
            if (existing != null)
            {
                _clip.MidiNotes!.Remove(existing);
                ch.Steps[stepIndex] = false;
                ch.StepBorders[stepIndex].Background = new SolidColorBrush(Color.FromRgb(50, 50, 50));
            }
            else
            {
                // When MidiNotes is null, the lookup above yields null and this branch runs, so
                // the list is made here.
                (_clip.MidiNotes ??= new List<MidiNote>()).Add(new MidiNote { Pitch = pitch, StartBar = startBar, LengthBars = stepDuration, Velocity = 100 });
                ch.Steps[stepIndex] = true;
                ch.StepBorders[stepIndex].Background = new SolidColorBrush(Color.FromRgb(255, 100, 100));
            }
            _onNotesChanged?.Invoke();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Pressing on the window's background moves the window.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
