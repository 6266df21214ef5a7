/*
 * Connects the main window's instrument and keyboard features to the project model and the audio
 * engine, and holds much of the window's shared state. It builds a synth patch editor, deletes
 * clips with undo, turns letter keys into note input and applies synth presets. It also runs
 * startup: the constructor wires engine, theme and piano-roll events, and InitializeAppAsync then
 * does each loading step in turn on the UI thread. Typing notes go from HandleTypingKey through
 * TypingPitch to NoteFromPerformance, and ReleaseTypingKey ends them. _pressedKeys and _typingHeld
 * hold which keys are down between the two. Most edits end with DrawTimeline, and with
 * RebuildAudioGraph when audio is playing.
 */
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
using NAudio.Wave;
using OwnVST3Host;

namespace EVDELOR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sets the track up as a synth MIDI track before building a non-modal editor, so the
        /// timeline redraw at the end already shows the new instrument. Every control starts from
        /// the patch's current values.
        /// </summary>
        private void OpenSynthEditor(PlaylistTrack track) {
            // A patch is created only when the track has none, so reopening the editor edits the
            // same patch object again.
            track.Patch ??= new SynthPatch();
            track.Instrument = "synth";
            track.IsMidi = true;
            var patch = track.Patch;
            var win = new Window
            {
                Title = "EVDELOR Synth — " + track.Name,
                Width = 360,
                Height = 460,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = (Brush)Application.Current.Resources["WindowBackground"]
            };
            var panel = new StackPanel { Margin = new Thickness(16) };
            var preset = new ComboBox { Margin = new Thickness(0, 0, 0, 12) };
            // These names must match the case labels in ApplySynthPreset. "Init" matches no case,
            // so choosing it leaves only the default values.
            foreach (var n in new[] { "Init", "Bass", "Lead", "Pad", "Keys" })
            {
                preset.Items.Add(new ComboBoxItem { Content = n });
            }

            preset.SelectedIndex = 0;
            panel.Children.Add(LabelOf("Preset"));
            panel.Children.Add(preset);
            var wave = new ComboBox
            {
                Margin = new Thickness(0, 0, 0, 12)
            };
            // The list position is the patch's Wave index: 0 Saw, 1 Square, 2 Sine, 3 Triangle. So
            // the Pad preset (2) is Sine and Keys (3) is Triangle.
            foreach (var w in new[] { "Saw", "Square", "Sine", "Triangle" })
            {
                wave.Items.Add(new ComboBoxItem { Content = w });
            }

            // The clamp keeps an out-of-range Wave value from selecting a missing item. For
            // example, 7 shows Triangle, while the patch itself keeps 7 until the user picks an
            // item.
            wave.SelectedIndex = Math.Clamp(patch.Wave, 0, 3);
            panel.Children.Add(LabelOf("Oscillator"));
            panel.Children.Add(wave);
            // Ranges: cutoff, resonance and sustain run 0–1 and attack runs 0–2. Decay and release
            // start at 0.01, so a stored 0 is shown at the slider minimum.
            var cutoff = SliderOf(0, 1, patch.Cutoff);
            var resonance = SliderOf(0, 1, patch.Resonance);
            var attack = SliderOf(0, 2, patch.Attack);
            var decay = SliderOf(0.01, 2, patch.Decay);
            var sustain = SliderOf(0, 1, patch.Sustain);
            var release = SliderOf(0.01, 2, patch.Release);
            panel.Children.Add(LabelOf("Cutoff"));
            panel.Children.Add(cutoff);
            panel.Children.Add(LabelOf("Resonance"));
            panel.Children.Add(resonance);
            panel.Children.Add(LabelOf("Attack"));
            panel.Children.Add(attack);
            panel.Children.Add(LabelOf("Decay"));
            panel.Children.Add(decay);
            panel.Children.Add(LabelOf("Sustain"));
            panel.Children.Add(sustain);
            panel.Children.Add(LabelOf("Release"));
            panel.Children.Add(release);
            win.Content = panel;
            // The editor writes the controls into the patch and rebuilds the audio graph, which
            // copies the patch, so a change is heard while playing. The first preset item is
            // selected before its handler is attached, so opening the editor never resets the
            // patch to Init.
            var editor = new SynthPatchEditor { patch = patch, wave = wave, cutoff = cutoff, resonance = resonance, attack = attack, decay = decay, sustain = sustain, release = release, owner = this, preset = preset };
            // Every handler is attached only after all values and selections are set above, so
            // building the window changes nothing in the patch.
            wave.SelectionChanged += editor.OnWaveChanged;
            cutoff.ValueChanged += editor.OnCutoffChanged;
            resonance.ValueChanged += editor.OnResonanceChanged;
            attack.ValueChanged += editor.OnAttackChanged;
            decay.ValueChanged += editor.OnDecayChanged;
            sustain.ValueChanged += editor.OnSustainChanged;
            release.ValueChanged += editor.OnReleaseChanged;
            preset.SelectionChanged += editor.OnPresetChanged;
            // Show returns at once, so the timeline is redrawn while the editor stays open beside
            // the main window.
            win.Show();
            DrawTimeline();
        }
        private static TextBlock LabelOf(string text) =>
            new()
            {
                Text = text,
                Foreground = Brushes.White,
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 2)
            };
        /// <summary>
        /// Minimum and Maximum are set before Value, so WPF coerces the starting value into the
        /// slider's range.
        /// </summary>
        private static Slider SliderOf(double min, double max, double value) =>
            new()
            {
                Minimum = min,
                Maximum = max,
                Value = value,
                Margin = new Thickness(0, 0, 0, 6)
            };
        // Deletes the selected clips (or the active / open MIDI clip), with undo.
        private void DeleteSelectedClips() {
            // The selection is copied to a list because selectedClipIds is changed further down
            // while ids is still read.
            var ids = selectedClipIds.Count > 0
                ? selectedClipIds.ToList()
                : (activeClipId != null ? new List<string> { activeClipId } : new List<string>());
            if (ids.Count == 0 && selectedMidiClipId != null) ids.Add(selectedMidiClipId);
            // Returning here before PushUndo keeps an empty delete from adding an undo step.
            if (ids.Count == 0) return;
            // The snapshot is pushed before any removal, so undo brings back every deleted clip.
            PushUndo();
            string openId = PianoRollPanel.CurrentClipId;
            // The piano roll may show a clip by its own id even when selectedMidiClipId differs,
            // so both are checked.
            bool openDeleted = (selectedMidiClipId != null && ids.Contains(selectedMidiClipId))
                || (openId != null && ids.Contains(openId));
            project.Clips.RemoveAll(c => ids.Contains(c.Id));
            if (activeClipId != null && ids.Contains(activeClipId)) activeClipId = null;
            selectedClipIds.RemoveWhere(ids.Contains);
            // Clearing the MIDI selection and refreshing the bottom panel keeps the editor from
            // showing a clip that no longer exists.
            if (openDeleted) {
                selectedMidiClipId = null;
                UpdateBottomPanel();
            }
            DrawTimeline();
            // The graph is rebuilt only during playback, so the removed clips stop sounding at
            // once.
            if (audioEngine.IsPlaying) RebuildAudioGraph();
        }
        /// <summary>
        /// Right-clicking a clip outside the selection makes it the only selected clip.
        /// Right-clicking an already selected clip keeps the whole multi-selection, so Delete
        /// removes all of it.
        /// </summary>
        private void Clip_MouseRightButtonDown(object sender, MouseButtonEventArgs e) {
            if (sender is not Border border || border.Tag is not string id) return;
            if (!selectedClipIds.Contains(id)) {
                selectedClipIds.Clear();
                selectedClipIds.Add(id);
                activeClipId = id;
                HighlightClip(id);
            }
            var menu = new ContextMenu();
            var deleteItem = new MenuItem { Header = "Delete" };
            deleteItem.Click += (_, _) => DeleteSelectedClips();
            menu.Items.Add(deleteItem);
            menu.PlacementTarget = border;
            menu.IsOpen = true;
            // Marking the event handled stops the right-click from also reaching the elements
            // under the clip.
            e.Handled = true;
        }
        // ==============================================================
        /// <summary>Computer keyboard as a MIDI keyboard (plus Z/X octave, C/V velocity).</summary>
        private void ToggleTypingKeyboard_Click(object sender, RoutedEventArgs e) =>
            SetTypingKeyboard(TypingKeyboardItem.IsChecked);

        /// <summary>
        /// Setting the flag, the menu check and the piano-roll buttons together keeps all three in
        /// step whichever control started the change.
        /// </summary>
        private void SetTypingKeyboard(bool on) {
            _typingKeyboard = on;
            if (TypingKeyboardItem != null) TypingKeyboardItem.IsChecked = on;
            SyncPianoRollToggles();
            if (on) ShowToast("Typing keyboard on. A–K play notes, Z/X change octave, C/V change velocity.");
        }

        private void SyncPianoRollToggles() {
            // The button shows octave and velocity only while typing is on, and otherwise the
            // plain "Keys".
            PianoRollPanel.ApplyTypingChrome(_typingKeyboard, _typingKeyboard ? TypingLabel() : "Keys");
            PianoRollPanel.ApplyQuantizeChrome(_quantizeMidi);
        }

        private string TypingLabel() {
            // The octave number is base / 12 − 1. A base of 60 gives 5 − 1 = 4, so the label reads
            // "Keys C4 · 100".
            int oct = (_typingBase / 12) - 1;
            return $"Keys C{oct} · {_typingVelocity}";
        }

        /// <summary>
        /// Returns true when the key was used as a note or a setting key, and false to let other
        /// handlers process it.
        /// </summary>
        private bool HandleTypingKey(KeyEventArgs e) {
            // Any held modifier returns false, so combinations such as Ctrl+Z reach the window's
            // shortcuts and play no note.
            if (Keyboard.Modifiers != ModifierKeys.None) return false;
            if (_pressedKeys.Contains(e.Key)) { e.Handled = true; return true; } // ignore auto-repeat

            if (e.Key == Key.Z || e.Key == Key.X) {
                _pressedKeys.Add(e.Key);
                // The base moves a whole octave and is clamped to 0–108. From 60, X gives 72; at
                // 108, X stays at 108, so base + 12 reaches at most 120, inside MIDI's 0–127.
                _typingBase = Math.Clamp(_typingBase + (e.Key == Key.X ? 12 : -12), 0, 108);
                SyncPianoRollToggles();
                e.Handled = true;
                return true;
            }
            if (e.Key == Key.C || e.Key == Key.V) {
                _pressedKeys.Add(e.Key);
                // Velocity steps by 10 within 1–127. From 100, V gives 110, then 120, then 127; C
                // from 5 gives 1, never 0.
                _typingVelocity = Math.Clamp(_typingVelocity + (e.Key == Key.V ? 10 : -10), 1, 127);
                SyncPianoRollToggles();
                e.Handled = true;
                return true;
            }

            int pitch = TypingPitch(e.Key, _typingBase);
            // Keys with no note mapping are left for other handlers.
            if (pitch < 0) return false;

            _pressedKeys.Add(e.Key);
            // The pitch is stored at press time, so releasing after a Z/X octave change still ends
            // the note that actually started.
            _typingHeld[e.Key] = pitch;
            if (PerformanceTrack() == null) TypingTrack(); // make a MIDI track if needed
            NoteFromPerformance(pitch, true);
            // During MIDI recording, timeline and piano-roll redraws run at most once every 40 ms,
            // however fast notes arrive.
            if (_midiRecordingClip != null && (DateTime.UtcNow - _lastMidiUi).TotalMilliseconds > 40) {
                _lastMidiUi = DateTime.UtcNow;
                DrawTimeline();
                if (ReferenceEquals(PianoRollPanel.CurrentClip, _midiRecordingClip))
                    PianoRollPanel.RefreshFromModel();
            }
            e.Handled = true;
            return true;
        }

        private void ReleaseTypingKey(Key key) {
            // A key that started no note, or was already released, is ignored, so each note gets
            // one note-off.
            if (!_typingHeld.Remove(key, out int pitch)) return;
            NoteFromPerformance(pitch, false);
        }

        private PlaylistTrack TypingTrack() {
            // Picks the selected track if it is MIDI, otherwise the first MIDI track. Only when
            // the project has none is a new MIDI track added, and the last track in the list is
            // returned.
            var track = project.Tracks.FirstOrDefault(t => t.Id == selectedTrackId && t.IsMidi)
                    ?? project.Tracks.FirstOrDefault(t => t.IsMidi);
            if (track != null) return track;
            AddNewTrack(true);
            return project.Tracks[^1];
        }

        private static int TypingPitch(Key key, int basePitch) {
            // Two rows form one octave: A S D F G H J K are the white keys and W E T Y U the black
            // keys. K is the C an octave above A. With base 60, H gives 69 and K gives 72.
            int semitone = key switch {
                Key.A => 0, Key.W => 1, Key.S => 2, Key.E => 3, Key.D => 4,
                Key.F => 5, Key.T => 6, Key.G => 7, Key.Y => 8,
                Key.H => 9, Key.U => 10, Key.J => 11, Key.K => 12,
                _ => -1
            };
            // −1 marks an unmapped key. Mapped pitches are clamped to 0–127, though the base limit
            // of 108 already keeps them at or below 120.
            return semitone < 0 ? -1 : Math.Clamp(basePitch + semitone, 0, 127);
        }

        /// <summary>Synth presets — sets oscillator, filter, and envelope (no drum sample loading).</summary>
        private static void ApplySynthPreset(SynthPatch patch, string name) {
            // Every preset starts from these defaults, so a name with no case, such as "Init",
            // gives a full default patch and leaves no value from an earlier preset.
            patch.Wave = 0;
            patch.Cutoff = 0.8f;
            patch.Resonance = 0.15f;
            patch.Attack = 0.01f;
            patch.Decay = 0.2f;
            patch.Sustain = 0.75f;
            patch.Release = 0.25f;

            switch (name) {
                case "Bass":
                    patch.Wave = 0;
                    patch.Cutoff = 0.22f;
                    patch.Resonance = 0.45f;
                    patch.Attack = 0.005f;
                    patch.Decay = 0.22f;
                    patch.Sustain = 0.35f;
                    patch.Release = 0.12f;
                    break;
                case "Lead":
                    patch.Wave = 0;
                    patch.Cutoff = 0.72f;
                    patch.Resonance = 0.35f;
                    patch.Attack = 0.01f;
                    patch.Decay = 0.12f;
                    patch.Sustain = 0.7f;
                    patch.Release = 0.18f;
                    break;
                case "Pad":
                    patch.Wave = 2;
                    patch.Cutoff = 0.4f;
                    patch.Resonance = 0.1f;
                    patch.Attack = 0.45f;
                    patch.Decay = 0.4f;
                    patch.Sustain = 0.85f;
                    patch.Release = 0.8f;
                    break;
                case "Keys":
                    patch.Wave = 3;
                    patch.Cutoff = 0.62f;
                    patch.Resonance = 0.08f;
                    patch.Attack = 0.005f;
                    patch.Decay = 0.35f;
                    patch.Sustain = 0.25f;
                    patch.Release = 0.3f;
                    break;
            }
        }
        /// <summary>
        /// Bar width in pixels grows with zoom: at zoom 2, each bar is twice DefaultBarWidth.
        /// </summary>
        double BarWidth => DefaultBarWidth * _zoomLevel;
        // Animated level meters keyed by bus/track id.
        private readonly Dictionary<string, ChannelMeter> _channelMeters = new();
        private string LibraryFilePath => AppPaths.LibraryFile;
        private string RenderedFolder => AppPaths.RenderedFolder;
        private string ThemeFilePath => AppPaths.ThemeFile;

        private readonly MidiInputService _midiIn = new MidiInputService();
        /// <summary>
        /// A fixed buffer of 64 MIDI messages reused for each read, so no array is allocated per
        /// batch.
        /// </summary>
        private readonly MidiMessage[] _midiScratch = new MidiMessage[64];
        // Open captured notes awaiting their NoteOff.
        private readonly Dictionary<int, MidiNote> _openMidiNotes = new();
        // Typing-keyboard state.
        private int _typingBase = 60;
        /// <summary>
        /// Typing state starts at base 60 (label C4) and velocity 100. Z/X and C/V change these
        /// values.
        /// </summary>
        private int _typingVelocity = 100;
        private readonly Dictionary<Key, int> _typingHeld = new();
        /// <summary>
        /// MinValue makes the first recorded typed note pass the 40 ms redraw check at once.
        /// </summary>
        private DateTime _lastMidiUi = DateTime.MinValue;

        private readonly AudioEngine audioEngine = new AudioEngine();
        private PlaylistProject project = new PlaylistProject();

        // VST Editor windows kept per plugin state
        private readonly Dictionary<PluginState, OwnVST3Host.NativeWindow.VstEditorController> _openVstEditors = new();
        private readonly Dictionary<PluginState, OwnVST3Host.ThreadedVst3Wrapper> _vstWrappers = new();

        private double SnapStep = 1.0 / 16.0; // 1/16 note default
        private double _zoomLevel = 1.0;
        private readonly List<string> _undoStack = new();
        private readonly List<string> _redoStack = new();
        private readonly HashSet<string> selectedClipIds = new();
        // Moves/resizes in progress (single-select edits, multi-select move)
        private double initialClipLength = 4.0;
        private int _dragStartTrackIndex = -1;
        private readonly List<PlaylistClip> _clipboardClips = new();
        // Cached waveform point sets so redraws don't re-decode and re-downsample audio
        private readonly Dictionary<string, PointCollection> waveformCache = new();
        private readonly float[] _recordPeaks = new float[2048];
        private string? _lastSearchQuery = "";
        private bool _isSearchPlaceholder = true;
        private double _recordingStartBar = 1;
        private DateTime _lastRecordUiUpdate = DateTime.MinValue;
        // Keys currently held; WPF key-repeat enqueues repeated KeyDown events.
        private readonly HashSet<Key> _pressedKeys = new();

        /// <summary>
        /// Any exception while the window is built is shown in a message box and then shuts the
        /// application down, so no half-built window is left running.
        /// </summary>
        public MainWindow() {
            try {
                InitializeComponent();
                Title = ProductTitle;
                AppWordmark.Text = ProductTitle;
                waveformCache.Clear();
                // The app folders are made ready before LoadSavedTheme reads the theme file from
                // AppPaths.
                AppPaths.EnsureReady();
                LoadSavedTheme();
                audioEngine.PlaybackStopped += AudioEngine_PlaybackStopped;
                audioEngine.DeviceLost += AudioEngine_DeviceLost;
                CompositionTarget.Rendering += OnCompositionRendering;
                // A theme change redraws every view that draws its own colours.
                ThemeManager.ThemeChanged += () =>
                {
                    DrawTimeline();
                    DrawMixer();
                    if (PianoRollPanel.CurrentClip != null) PianoRollPanel.RefreshFromModel(); // refresh grid visibility
                    UpdateBottomPanel(); // refresh VST chain
                    RefreshLibraryUI();
                    RefreshVst3UI();
                };
                // Piano roll preview/record + Typing keys / Rec quantize buttons → DAW logic
                PianoRollPanel.PerformNote = (pitch, on) => NoteFromPerformance(pitch, on);
                PianoRollPanel.KeysToggleClicked += (_, _) => SetTypingKeyboard(!_typingKeyboard);
                PianoRollPanel.RecordQuantizeClicked += (_, _) =>
                {
                    _quantizeMidi = !_quantizeMidi;
                    SyncPianoRollToggles();
                };
                SyncPianoRollToggles();
                // The window takes focus once loaded so key presses reach the typing handler.
                // Autosave starts only then.
                Loaded += (s, e) => { Focus(); StartAutosave(); };
            }
            catch (Exception ex) {
                MessageBox.Show(ex.ToString(), "DAW Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Only the names Dark, Grey or Light are applied. A missing file, a read error or any
        /// other text falls through to Dark.
        /// </summary>
        private void LoadSavedTheme() {
            try {
                if (File.Exists(ThemeFilePath)) {
                    string savedTheme = File.ReadAllText(ThemeFilePath).Trim();
                    if (savedTheme == "Dark" || savedTheme == "Grey" || savedTheme == "Light") {
                        ThemeManager.ApplyTheme(savedTheme);
                        return;
                    }
                }
            } catch {}
            // Fallback default is Dark mode
            ThemeManager.ApplyTheme("Dark");
        }

        /// <summary>
        /// Write errors are swallowed; the theme is simply not remembered.
        /// </summary>
        public void SaveTheme(string themeName) {
            try {
                File.WriteAllText(ThemeFilePath, themeName);
            } catch {}
        }

        /// <summary>
        /// Runs on a worker thread so progress can be shown, but each step runs on the UI thread
        /// through Dispatcher.Invoke. The 150 ms pauses between steps let that thread handle the
        /// progress updates. The project is created first because the last step reads its tracks.
        /// </summary>
        public async Task InitializeAppAsync(IProgress<(double percent, string message)> progress) {
            await Task.Run(async () => {
                // Pause between each step so the Dispatcher has processing time
                progress.Report((10, "Initializing Project..."));
                Dispatcher.Invoke(() => CreateDefaultProject());
                await Task.Delay(150);

                progress.Report((25, "Loading Global Library..."));
                Dispatcher.Invoke(() => LoadGlobalLibrary());
                await Task.Delay(150);

                progress.Report((45, "Generating Built-in Piano..."));
                Dispatcher.Invoke(() => GenerateBuiltInPiano());
                await Task.Delay(150);

                progress.Report((65, "Generating Drum Samples..."));
                Dispatcher.Invoke(() => GenerateDrumSamples());
                await Task.Delay(150);

                progress.Report((80, "Scanning Evdelor FX..."));
                Dispatcher.Invoke(() => PluginLoader.Rescan());
                await Task.Delay(150);
                progress.Report((90, "Scanning VST3 Plugins..."));
                Dispatcher.Invoke(() => Vst3PluginManager.ScanAndCache(null));
                await Task.Delay(150);

                Dispatcher.Invoke(() => {
                    progress.Report((95, "Preparing Interface..."));
                    // Selects the first track, or null when the project has none.
                    selectedTrackId = project.Tracks.FirstOrDefault()?.Id;
                    DrawTimeline();
                    DrawMixer();
                    RefreshLibraryUI();
                    RefreshVst3UI();
                    UpdateBottomPanel();
                    // The saved MIDI input opens at start, not only after Preferences closes.
                    _midiIn.Open(AudioSettingsStore.Load().MidiInput);
                });

                // After the window is fully ready, check for a crash recovery save
                Dispatcher.Invoke(() => OfferRecovery());

                progress.Report((100, "Ready."));
                await Task.Delay(200);
            });
        }

        private void MenuBtn_Click(object sender, RoutedEventArgs e) {
            // Opens the context menu attached to the clicked button.
            if (sender is Button btn && btn.ContextMenu != null) {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                btn.ContextMenu.IsOpen = true;
            }
        }

        // Release version: set once here; the window title and About dialog read this value.
        internal static string ProductTitle => "EVDELOR 1.1.0";

        private void About_Click(object sender, RoutedEventArgs e)
            => MessageBox.Show(
                ProductTitle + "\n\nA Windows digital audio workstation.\nRecord audio and MIDI, edit in the piano roll, and mix with plugins.",
                "About EVDELOR", MessageBoxButton.OK, MessageBoxImage.Information);


        /// <summary>
        /// The saved audio settings are applied after the dialog closes, however it was closed.
        /// </summary>
        private void OpenPreferences_Click(object sender, RoutedEventArgs e) {
            var win = new PreferencesWindow { Owner = this };
            win.ShowDialog();
            // Apply the saved audio choices
            ApplySavedAudioSettings();
        }

        // ── Pencil Mode Toggle ──
        private void TogglePencilMode_Click(object sender, RoutedEventArgs e) {
            // Toggles the pencil state. The button's colours and the canvas cursor follow it.
            _isPencilMode = !_isPencilMode;
            PencilModeBtn.Background = new SolidColorBrush(
                _isPencilMode ? Color.FromRgb(123, 72, 255) : Color.FromRgb(31, 27, 46));
            PencilModeBtn.Foreground = _isPencilMode ? Brushes.White : new SolidColorBrush(Color.FromRgb(209, 179, 255));
            TracksCanvas.Cursor = _isPencilMode ? Cursors.Pen : Cursors.Arrow;
        }

        private void OpenStepSequencer_Click(object sender, RoutedEventArgs e) {
            // Only one step sequencer is open at a time; a second click brings the existing window
            // to the front.
            if (_activeStepSequencer != null) {
                _activeStepSequencer.Activate();
                return;
            }

            var drumTrack = GetOrCreateDrumTrack();
            if (drumTrack == null) return;

            var clip = GetOrCreateMidiClip(drumTrack);
            if (clip == null) return;

            try {
                // The callback runs after sequencer edits: it redraws the timeline, rebuilds audio
                // during playback and refreshes the piano roll if it is open.
                _activeStepSequencer = new StepSequencerWindow(drumTrack, project, clip, () => {
                    DrawTimeline();
                    if (audioEngine.IsPlaying) RebuildAudioGraph();
                    if (selectedMidiClipId != null && PianoRollView.Visibility == Visibility.Visible)
                        PianoRollPanel.RefreshFromModel();
                });
                _activeStepSequencer.Owner = this;
                // Clearing the field on close lets the next click create a new sequencer.
                _activeStepSequencer.Closed += (s, ev) => {
                    _activeStepSequencer = null;
                    if (selectedMidiClipId != null && PianoRollView.Visibility == Visibility.Visible) {
                        PianoRollPanel.RefreshFromModel();
                    }
                };
                _activeStepSequencer.Show();
            } catch (Exception ex) {
                MessageBox.Show("Failed to open Step Sequencer:\n" + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Looks first for the selected track if it is MIDI, even when it is not named as drums.
        /// Then it looks for a MIDI track whose name contains "Drum" in any case. Only then does it
        /// add a new "Drums" track with undo. An existing track whose sampler file is unset or
        /// missing gets a drum kit sample assigned again.
        /// </summary>
        private PlaylistTrack GetOrCreateDrumTrack() {
            var track = project.Tracks.FirstOrDefault(t => t.Id == selectedTrackId && t.IsMidi);
            if (track == null) {
                track = project.Tracks.FirstOrDefault(t => t.IsMidi && t.Name.Contains("Drum", StringComparison.OrdinalIgnoreCase));
            }
            if (track == null) {
                // Undo is pushed before the track is added, so undo removes the created track.
                PushUndo();
                track = new PlaylistTrack { Name = "Drums", Color = "#7C3AED", IsMidi = true };
                AssignDrumKitSample(track);
                project.Tracks.Add(track);
                selectedTrackId = track.Id;
                DrawTimeline();
                DrawMixer();
            } else if (string.IsNullOrEmpty(track.SamplerPath) || !File.Exists(track.SamplerPath)) {
                AssignDrumKitSample(track);
            }
            return track;
        }
    }
}
