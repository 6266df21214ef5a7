/*
 * Implements a piano-roll editor for the MIDI notes of one playlist clip. It draws a key column, a
 * pitch-by-bar grid, the notes, faint notes from other MIDI clips, a ruler and a velocity lane,
 * and turns mouse, wheel and key input into edits of the clip's MidiNotes list. Initialize must
 * run first, because most handlers return early until a clip and the host callbacks are stored.
 * Most edits follow one order: push undo through the host, change the note objects, redraw or
 * restyle their visuals, then report the change. DrawPianoRoll rebuilds every visual from the
 * model and refills the note-to-Border map that selection colouring, drag updates and the marquee
 * depend on. Selection, drag snapshots and the clipboard are instance state shared by all the
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EVDELOR
{
    public partial class PianoRollControl : UserControl
    {
        /// <summary>
        /// The clip being edited; its notes' StartBar and LengthBars are counted in bars from the
        /// clip's own start, which is why note x positions ignore the clip's StartBar.
        /// </summary>
        private PlaylistClip? _clip;
        /// <summary>
        /// Read for the tempo when mapping seconds to bars, and for the other clips drawn as ghost
        /// notes.
        /// </summary>
        private PlaylistProject? _project;
        private PlaylistTrack? _track;
        /// <summary>
        /// Called with the clicked pitch after the pencil adds notes, so the user hears what was
        /// drawn.
        /// </summary>
        private Action<int>? _previewNoteAction;
        /// <summary>
        /// Invoked after each completed edit so the host can react to the changed note list.
        /// </summary>
        private Action? _onNotesChangedAction;
        /// <summary>
        /// Invoked before the model changes so the host can snapshot the notes; when it is null,
        /// edits go ahead with nothing pushed.
        /// </summary>
        private Action? _pushUndoAction;
        /// <summary>
        /// Receives a position in seconds when the ruler is clicked.
        /// </summary>
        private Action<double>? _seekAction;

        /// <summary>
        /// Pitch range as MIDI numbers: 73 rows, from 24 (labelled C1) to 96 (labelled C7). A row's
        /// y is (MaxPitch - pitch) * RowHeight, so higher pitches sit higher on screen.
        /// </summary>
        private const int MaxPitch = 96;
        private const int MinPitch = 24;

        // ===== Chrome =====
        public PlaylistClip? CurrentClip => _clip;
        public string? CurrentClipId => _clip?.Id;
        public bool HasSelectedNotes => _selectedNotes.Count > 0;
        /// <summary>Routes computer/MIDI key notes into the track's instrument chain (preview only).</summary>
        public Action<int, bool>? PerformNote { get; set; }
        /// <summary>
        /// Raised by the keys toggle; the control keeps no on/off state for it, so the host decides
        /// the state and shows it through ApplyTypingChrome.
        /// </summary>
        public event EventHandler? KeysToggleClicked;
        public event EventHandler? RecordQuantizeClicked;
        /// <summary>
        /// Restyles the keys toggle to the state the host chose, purple when on and dark when off,
        /// and sets its caption.
        /// </summary>
        public void ApplyTypingChrome(bool on, string label)
        {
            // Returns quietly if the XAML element is not available yet.
            if (KeysToggle == null) return;
            KeysToggle.Background  = new SolidColorBrush(on ? Color.FromRgb(123, 72, 255) : Color.FromRgb(26, 24, 38));
            KeysToggle.BorderBrush = new SolidColorBrush(on ? Color.FromRgb(168, 85, 247) : Color.FromRgb(42, 38, 64));
            KeysToggleLabel.Text = label;
            KeysToggleLabel.Foreground = Brushes.White;
        }
        /// <summary>
        /// Same purple or dark styling for the record-quantize toggle, without changing any
        /// caption.
        /// </summary>
        public void ApplyQuantizeChrome(bool on)
        {
            if (RecordQuantizeToggle == null) return;
            RecordQuantizeToggle.Background  = new SolidColorBrush(on ? Color.FromRgb(123, 72, 255) : Color.FromRgb(26, 24, 38));
            RecordQuantizeToggle.BorderBrush = new SolidColorBrush(on ? Color.FromRgb(168, 85, 247) : Color.FromRgb(42, 38, 64));
            RecordQuantizeLabel.Foreground = Brushes.White;
        }
        private void KeysToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the click handled stops it from bubbling on to parent elements.
            KeysToggleClicked?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        private void RecordQuantizeToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            RecordQuantizeClicked?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }

        /// <summary>
        /// Raised by the close button; the host decides how to remove the editor.
        /// </summary>
        public event EventHandler? OnCloseRequested;

        /// <summary>
        /// Pixel height of one pitch row; it is fixed, so only horizontal zoom exists.
        /// </summary>
        private readonly double RowHeight = 16;
        /// <summary>
        /// Pixels per bar. Ctrl+wheel zoom changes it between 10 and 200, and every x position in
        /// the grid is bar * ColWidth.
        /// </summary>
        private double ColWidth = 40; // 1 bar = 40px
        /// <summary>
        /// Number of bars laid out; 64 bars at 40 px make a 2560 px canvas.
        /// </summary>
        private double BarsTotal = 64;  // ✅ start with long timeline
        private ToolType _currentTool = ToolType.Pencil;
        /// <summary>
        /// Semitone offsets added to the clicked pitch when drawing; an empty array draws single
        /// notes.
        /// </summary>
        private int[] _chordIntervals = Array.Empty<int>();
        /// <summary>
        /// Grid step in bars. It drives snapping, quantize, the default note length and the grid
        /// subdivisions.
        /// </summary>
        private double _snapStep = 1.0 / 16.0;
        /// <summary>
        /// Pitch classes of the chosen scale, used with _keyRoot (0–11) to highlight keys; an empty
        /// array turns highlighting off.
        /// </summary>
        private int[] _scale = Array.Empty<int>();
        private int _keyRoot;
        /// <summary>
        /// Selected notes, held by reference; notes no longer in the clip are pruned from the set
        /// on the next draw.
        /// </summary>
        private readonly HashSet<MidiNote> _selectedNotes = new();
        /// <summary>
        /// Maps each drawn note to its Border. It is rebuilt on every DrawPianoRoll, so it only
        /// ever refers to the Borders currently on the canvas.
        /// </summary>
        private readonly Dictionary<MidiNote, Border> _noteBorders = new();
        /// <summary>
        /// Note under a drag, resize or velocity edit; null when none is in progress, which the
        /// move handlers check first.
        /// </summary>
        private MidiNote? _activeNote;
        /// <summary>
        /// Press position and values captured when a drag or resize starts; each move is computed
        /// from this point, not from the previous move.
        /// </summary>
        private Point _dragStartPoint;
        private double _initialNoteLength;
        private int _initialNotePitch;
        private bool _isDragging;
        private bool _isResizing;
        private bool _resizeFromLeft;
        /// <summary>
        /// Marquee state: the marquee only becomes active once the pointer has moved far enough
        /// from _marqueeStart.
        /// </summary>
        private bool _isMarqueeActive;
        private Point _marqueeStart;
        private Rectangle? _marqueeRect;
        private bool _isDraggingVelocity;
        /// <summary>
        /// _isDrawingPencil stays true from the press to the release of a stroke; _strokeUndo
        /// records that the stroke has already pushed its one undo entry.
        /// </summary>
        private bool _isDrawingPencil;
        private bool _strokeUndo;
        // Each scale is a set of pitch classes (0–11). Keys in the
        // current scale get a highlighted background so the player sees
        // which keys "belong" to the chosen key.
        private static readonly int[] MajorScale      = { 0,2,4,5,7,9,11 };
        private static readonly int[] MinorScale      = { 0,2,3,5,7,8,10 };
        private static readonly int[] PentatonicScale = { 0,2,4,7,9 };

        // ✅ Map of pitch note borders for interaction
        private Dictionary<int, Border> _pianoKeyBorders = new();
        /// <summary>
        /// Per-note start, pitch and length taken at the press. A multi-note drag applies the same
        /// total delta to each note's original value, so rounding does not build up across moves.
        /// </summary>
        private readonly Dictionary<MidiNote, double> _dragInitialStarts = new();
        private readonly Dictionary<MidiNote, int> _dragInitialPitches = new();
        private readonly Dictionary<MidiNote, double> _dragInitialLengths = new();
        // ===== COPY / PASTE / DUPLICATE =====
        private readonly List<CopiedNote> _noteClipboard = new();
        /// <summary>
        /// Set by copy to the selection's end and advanced by each paste, so successive pastes
        /// follow one another.
        /// </summary>
        private double _lastPasteBar;   // end-bar of the last paste/duplicate op

        public PianoRollControl()
        {
            InitializeComponent();
            // Focusable, so the Focus() calls in the mouse handlers can make this control receive
            // key presses; shortcuts are caught in PreviewKeyDown before child elements see the
            // key.
            Focusable = true;
            PreviewKeyDown += PianoRollControl_PreviewKeyDown;
            // The snap handler is detached while the tool UI is first styled and attached again
            // after. _snapStep keeps its field value of 1/16 until the combo's selection changes.
            SnapCombo.SelectionChanged -= SnapCombo_SelectionChanged;
            UpdateToolUI();
            SnapCombo.SelectionChanged += SnapCombo_SelectionChanged;
            // Theme changes rebuild the drawing, because key, grid and line colours are chosen
            // from ThemeManager.CurrentTheme at draw time.
            ThemeManager.ThemeChanged += () => {
                if (_clip != null) DrawPianoRoll();
            };    

            }
        // ===== INITIALIZE =====
        public void Initialize(PlaylistClip clip, PlaylistProject project, PlaylistTrack track,
                               Action<int> previewNote, Action onNotesChanged,
                               Action? pushUndo = null,
                               Action<double>? seekAction = null,
                               Action? pauseAction = null,
                               Action? playAction = null,
                               Func<bool>? getIsPlayingAction = null)
        {
            // Stores the clip and the host callbacks that every later edit uses; pushUndo and
            // seekAction may be null and are only called through ?. checks.
            _clip = clip;
            _project = project;
            _track = track;
            _previewNoteAction = previewNote;
            _onNotesChangedAction = onNotesChanged;
            _pushUndoAction = pushUndo;
            _seekAction = seekAction;

            if (_clip != null)
            {
                // Ensures a list exists so later code can add notes without null checks.
                _clip.MidiNotes ??= new List<MidiNote>();
            }
            // Selection, borders and drag snapshots may still hold notes of a previously shown
            // clip; clearing them keeps those notes from being edited through this one.
            _selectedNotes.Clear();
            _noteBorders.Clear();
            _dragInitialStarts.Clear();
            _dragInitialPitches.Clear();
            _dragInitialLengths.Clear();

            TitleText.Text = $"🎹 {clip.Name}";

            // Make sure the canvas has measured before drawing.
            UpdateLayout();

            // ✅ Build piano keys and grid notes
            DrawPianoRoll();
            // After this second layout pass the canvas has its full height, so the scroll that
            // follows can reach 36 rows down. 36 * 16 = 576 px, which puts pitch 96 - 36 = 60 at
            // the top of the view.
            UpdateLayout();

            // ✅ Scroll the grid to a comfortable default view (middle range)
            // Scroll the grid so middle-C-ish region is visible.
            GridScroll.ScrollToVerticalOffset(36 * RowHeight);
        }

        // ===== REFRESH =====
        public void RefreshFromModel()
        {
            // Redraws after the host changed the notes itself; does nothing before Initialize.
            if (_clip == null) return;
            DrawPianoRoll();
        }

        // ===== CLOSE =====
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            OnCloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void GridScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (PianoRollCanvas == null || _clip == null)
                return;

            double viewportWidth = e.NewSize.Width;
            // DrawPianoRoll makes the canvas at least as wide as the viewport. Growing the view
            // past the current canvas width therefore redraws, so the grid lines reach the new
            // edge; shrinking needs nothing.
            if (viewportWidth > PianoRollCanvas.Width)
            {
                DrawPianoRoll();
            }
        }

        // ===== Playhead canvas for horizontal scroll-sync + auto-page =====

        public void UpdatePlayhead(double absoluteSeconds)
        {
            if (_clip == null || PlayheadCanvas == null) return;
            // 240 / BPM is the length of a bar of four beats in seconds, and Math.Max keeps the
            // divisor at least 1. At 120 BPM a bar lasts 2 s.
            var secondsPerBar = 240.0 / Math.Max(1, _project.TempoBpm);
            double barPos = absoluteSeconds / secondsPerBar; // 0-indexed bar coordinate (absolute)

            // The +1 turns the 0-based bar position into the 1-based numbering of StartBar.
            // Example: 10 s at 120 BPM is bar position 5, and with the clip at StartBar 3, x = (5
            // + 1 - 3) * 40 = 120 px, which is three bars into the clip.
            double x = (barPos + 1 - _clip.StartBar) * ColWidth;
            PianoRollPlayheadLine.Visibility = Visibility.Visible;
            PianoRollPlayheadHead.Visibility = Visibility.Visible;

            PianoRollPlayheadLine.X1 = x;
            PianoRollPlayheadLine.X2 = x;
            PianoRollPlayheadLine.Y1 = 0;
            // The line spans the full grid height; the head sits at the top of the playhead
            // canvas.
            PianoRollPlayheadLine.Y2 = PianoRollCanvas.Height;
            
            Canvas.SetLeft(PianoRollPlayheadHead, x);
            Canvas.SetTop(PianoRollPlayheadHead, 0);
        }

        // ===== Click on ruler to seek =====

        private void Ruler_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_clip == null) return;

            var ptCanvas = e.GetPosition(PianoRollCanvas);
            // Inverse of UpdatePlayhead: canvas x gives a bar within the clip, then a 1-based
            // global bar, then seconds. With x = 120, 40 px per bar, StartBar 3 and 120 BPM, that
            // is bar 3 + 3 = 6, and (6 - 1) * 2 = 10 s.
            double absoluteBarRelativeToClip = ptCanvas.X / ColWidth;
            double absoluteBarGlobal = absoluteBarRelativeToClip + _clip.StartBar;
            
            var secondsPerBar = 240.0 / _project.TempoBpm;
            double seekSeconds = (absoluteBarGlobal - 1) * secondsPerBar;

            _seekAction?.Invoke(seekSeconds);
            // The playhead moves at once instead of waiting for the host to report the new time.
            UpdatePlayhead(seekSeconds);
            e.Handled = true;
        }

        // ===== PREVIEW KEY DOWN (Suppress shortcuts) =====
        private void PianoRollControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled keys set e.Handled, so the same key does not also reach other controls or
            // host shortcuts.
            if (_clip == null) return;

            // ---- PIANO-ROLL KEY SHORTCUTS ----
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                // Number keys 1–5 pick a tool and Q quantizes only when no modifier is held, so
                // modified keys fall through to the Ctrl combinations below.
                if (e.Key == Key.D1) { _currentTool = ToolType.Cursor; UpdateToolUI(); e.Handled = true; return; }
                if (e.Key == Key.D2) { _currentTool = ToolType.Pencil; UpdateToolUI(); e.Handled = true; return; }
                if (e.Key == Key.D3) { _currentTool = ToolType.Brush; UpdateToolUI(); e.Handled = true; return; }
                if (e.Key == Key.D4) { _currentTool = ToolType.Eraser; UpdateToolUI(); e.Handled = true; return; }
                if (e.Key == Key.D5) { _currentTool = ToolType.Slice; UpdateToolUI(); e.Handled = true; return; }
                if (e.Key == Key.Q) { QuantizeNotes(); e.Handled = true; return; }
            }

            // ---- CTRL+KEY SHORTCUTS (Copy / Paste / Duplicate / Delete) ----
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl is tested with a mask, so Ctrl+Shift+C also copies.
                CopySelectedNotes();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                PasteNotes();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.D && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                DuplicateSelectedNotes();
                e.Handled = true;
                return;
            }

            // Delete and Backspace both remove every selected note; with nothing selected the key
            // is left unhandled.
            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                if (_selectedNotes.Count == 0) return;
                _pushUndoAction?.Invoke();
                // Removes by reference, and the single undo entry pushed above covers the whole
                // batch.
                foreach (var n in _selectedNotes.ToList()) _clip.MidiNotes.Remove(n);
                _selectedNotes.Clear();
                DrawPianoRoll();
                _onNotesChangedAction?.Invoke();
                e.Handled = true;
            }
            else if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl+A replaces the selection with every note of the clip and only restyles the
                // existing borders, without a redraw.
                _selectedNotes.Clear();
                foreach(var n in _clip.MidiNotes) _selectedNotes.Add(n);
                UpdateSelectionVisuals();
                e.Handled = true;
            }
        }

        // ===== COPY / PASTE / DUPLICATE =====

        private void CopySelectedNotes()
        {
            // An empty selection copies nothing, so the clipboard keeps its previous content.
            if (_selectedNotes.Count == 0) return;
            _noteClipboard.Clear();
            // Store notes relative to the earliest selected note's bar.
            double anchor = _selectedNotes.Min(n => n.StartBar);
            // Also sets the paste point, so the first paste goes after the end of what was copied.
            // Notes at bars 2–2.25 and 2.5–2.75 give anchor 2, end 2.75, and clipboard entries at
            // RelStart 0 and 0.5.
            _lastPasteBar = _selectedNotes.Max(n => n.StartBar + n.LengthBars);
            // Ordered by start; the order only decides the order in which notes are appended on
            // paste.
            foreach (var n in _selectedNotes.OrderBy(n => n.StartBar))
            {
                _noteClipboard.Add(new CopiedNote
                {
                    RelStart  = n.StartBar - anchor,
                    Length    = n.LengthBars,
                    Pitch     = n.Pitch,
                    Velocity  = n.Velocity
                });
            }
        }

        private void PasteNotes()
        {
            if (_noteClipboard.Count == 0) return;
            // One undo entry covers the whole paste.
            _pushUndoAction?.Invoke();
            // The pasted notes become the selection, so they can be moved or duplicated together.
            _selectedNotes.Clear();
            // The paste point is rounded up to a whole bar, so it never lands on the source. An end
            // of 2.4 pastes at bar 3, and so does 2.6.
            double paste = _lastPasteBar > 0 ? Math.Ceiling(_lastPasteBar) : 0;

            // Each note keeps its offset from the copied anchor; in the example above, pasting at
            // bar 3 gives notes at 3 and 3.5.
            foreach (var c in _noteClipboard)
            {
                var n = new MidiNote
                {
                    Pitch     = c.Pitch,
                    StartBar  = paste + c.RelStart,
                    LengthBars = c.Length,
                    Velocity  = c.Velocity
                };
                _clip.MidiNotes.Add(n);
                _selectedNotes.Add(n);
            }
            // Advances the paste point to the end of the pasted block. In the example that is 3 +
            // 0.75 = 3.75, so the next Ctrl+V lands at bar 4.
            _lastPasteBar = paste + _noteClipboard.Max(c => c.RelStart + c.Length);
            DrawPianoRoll();
            _onNotesChangedAction?.Invoke();
        }

        private void DuplicateSelectedNotes()
        {
            // Copies go right after the selection, shifted by its own span. Notes at 1–1.5 and
            // 1.25–2 give anchor 1 and width 1, so the copies start at 2 and 2.25.
            if (_selectedNotes.Count == 0) return;
            _pushUndoAction?.Invoke();
            // Duplicate in place — offset by the width of the selection.
            double anchor = _selectedNotes.Min(n => n.StartBar);
            double width = _selectedNotes.Max(n => n.StartBar + n.LengthBars) - anchor;
            var dup = new List<MidiNote>();
            foreach (var orig in _selectedNotes)
            {
                var n = new MidiNote
                {
                    Pitch     = orig.Pitch,
                    StartBar  = orig.StartBar + width,
                    LengthBars = orig.LengthBars,
                    Velocity  = orig.Velocity
                };
                _clip.MidiNotes.Add(n);
                dup.Add(n);
            }
            // The selection moves to the copies, so repeated Ctrl+D keeps extending the pattern.
            _selectedNotes.Clear();
            foreach (var d in dup) _selectedNotes.Add(d);
            DrawPianoRoll();
            _onNotesChangedAction?.Invoke();
        }

        // ===== DRAW =====
        private void DrawPianoRoll()
        {
            // Full rebuild: every visual is discarded and recreated from the model, and the old
            // Borders go together with their event handlers. Returns early if the named elements
            // are not available yet.
            if (PianoKeysPanel == null || PianoRollCanvas == null || VelocityCanvas == null) return;
            if (_clip == null) return;

            PianoKeysPanel.Children.Clear();
            PianoRollCanvas.Children.Clear();
            VelocityCanvas.Children.Clear();
            _pianoKeyBorders.Clear();
            _noteBorders.Clear();

            _clip.MidiNotes ??= new List<MidiNote>();
            // Drops selected notes that are no longer in the clip, so after a draw the selection
            // only holds notes the clip still contains.
            foreach (var n in _selectedNotes.Where(n => !_clip.MidiNotes.Contains(n)).ToList())
                _selectedNotes.Remove(n);

            // The width is the larger of the bar span and the viewport, so the grid reaches the
            // right edge even when zoomed out: 64 bars at 10 px is 640 px, widened to fill a 900
            // px viewport. The height is 73 rows * 16 = 1168 px.
            double viewportWidth = GridScroll?.ViewportWidth ?? 0;
            double barsNeeded = BarsTotal * ColWidth;
            double width = Math.Max(barsNeeded, viewportWidth);
            double height = (MaxPitch - MinPitch + 1) * RowHeight;

            PianoRollCanvas.Width = width;
            PianoRollCanvas.Height = height;
            PlayheadCanvas.Width = width;
            PlayheadCanvas.Height = height;
            VelocityCanvas.Width = width;
            // The velocity lane is a fixed 100 px high, with stems up to 80 px tall.
            VelocityCanvas.Height = 100;
            PianoKeysPanel.Height = height;

            // Grid lines are added before the notes so the notes draw on top; ghost notes are
            // added at the start of DrawNotes, under the real ones.
            DrawKeys();
            DrawGrid();
            DrawRuler();
            DrawNotes();
            DrawVelocity();
        }

        private void DrawRuler()
        {
            if (PianoRollRulerCanvas == null) return;
            PianoRollRulerCanvas.Children.Clear();
            PianoRollRulerCanvas.Width = PianoRollCanvas.Width;

            // Labels thin out as bars get narrow: every fourth bar below 20 px, every second bar
            // below 40 px, and every bar at the default 40 px.
            int skip = 1;
            if (ColWidth < 20) skip = 4;
            else if (ColWidth < 40) skip = 2;

            // Loops to BarsTotal inclusive, so the end boundary also gets a label; labels count
            // from 1 at the clip's start, not in global bar numbers.
            for (int bar = 0; bar <= BarsTotal; bar += skip)
            {
                double x = bar * ColWidth;
                var text = new TextBlock
                {
                    Text = (bar + 1).ToString(),
                    Foreground = (Brush)Application.Current.Resources["TextSecondary"],
                    FontSize = 10
                };
                Canvas.SetLeft(text, x + 4);
                Canvas.SetTop(text, 2);
                PianoRollRulerCanvas.Children.Add(text);
            }
        }

        // ===== PIANO KEYS WITH INTERACTION =====
        private void DrawKeys()
        {
            // One key per pitch, added from highest to lowest, which is the same top-to-bottom
            // order as the grid rows.
            int minIndex = MinPitch;
            int maxIndex = MaxPitch;

            for (int i = maxIndex; i >= minIndex; i--)
            {
                // Pitch class 0–11 with 0 = C; classes 1, 3, 6, 8 and 10 are the black keys.
                // Adding 12 before the second modulo keeps the result non-negative.
                int noteInOctave = ((i % 12) + 12) % 12;
                bool isBlack = (noteInOctave == 1 || noteInOctave == 3 || noteInOctave == 6 || noteInOctave == 8 || noteInOctave == 10);
                Color keyColor;
                Color textColor;
                // Colours come from the active theme's name; any name other than Light or Grey
                // uses the dark palette.
                if (ThemeManager.CurrentTheme == "Light")
                {
                    keyColor  = isBlack ? Color.FromRgb(70, 70, 70) : Colors.White;
                    textColor = isBlack ? Colors.White : Colors.Black;
                }
                else if (ThemeManager.CurrentTheme == "Grey")
                {
                    keyColor  = isBlack ? Color.FromRgb(40, 40, 40) : Color.FromRgb(180, 180, 180);
                    textColor = isBlack ? Colors.White : Colors.Black;
                }
                else
                {
                    keyColor  = isBlack ? Color.FromRgb(30, 30, 40) : Color.FromRgb(220, 220, 230);
                    textColor = isBlack ? Colors.White : Colors.Black;
                }
                bool inScale = InScale(i);
                // InScale is true for every pitch when no scale is chosen, so the length check is
                // what keeps all keys from being highlighted then. The highlight replaces the
                // colour of black and white keys alike.
                if (_scale.Length > 0 && inScale)
                    keyColor = Color.FromRgb(88, 62, 140);   // scale-tone highlight

                var keyBorder = new Border
                {
                    Height = RowHeight,
                    Background = new SolidColorBrush(keyColor),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(40, 40, 50)),
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Cursor = Cursors.Hand
                };

                if (noteInOctave == 0)
                {
                    // Our index `i` maps exactly to MIDI note: MIDI = i.
                    // So C4 is MIDI 60. The octave number is (MIDI / 12) - 1.
                    string noteLabel = $"C{(i / 12) - 1}";
                    keyBorder.Child = new TextBlock
                    {
                        Text = noteLabel,
                        Foreground = new SolidColorBrush(textColor),
                        FontSize = 10,
                        Margin = new Thickness(5, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                }

                // Copied into a local so each key's handlers capture their own pitch; a for-loop
                // variable is shared by every closure made in the loop.
                int currentPitch = i;
                // Kept by pitch; the map is cleared and refilled on each draw.
                _pianoKeyBorders[i] = keyBorder;

                keyBorder.MouseLeftButtonDown += (s, e) =>
                {
                    keyBorder.Background = new SolidColorBrush(Color.FromRgb(168, 85, 247));
                    // The press goes through PerformNote as the release does, which previews the
                    // note and records it into an open take.
                    PerformNote?.Invoke(currentPitch, true);
                    e.Handled = true;
                };

                keyBorder.MouseLeftButtonUp += (s, e) =>
                {
                    // The release restores the colour computed for this key at draw time,
                    // including any scale highlight.
                    keyBorder.Background = new SolidColorBrush(keyColor);
                    PerformNote?.Invoke(currentPitch, false);
                    e.Handled = true;
                };

                PianoKeysPanel.Children.Add(keyBorder);
            }
        }

        // ===== DRAW GRID =====
        private void DrawGrid()
        {
            int minIndex = MinPitch;
            int maxIndex = MaxPitch;

            // rows
            for (int i = maxIndex; i >= minIndex; i--)
            {
                // A horizontal line at the top of each row, spaced like the key heights.
                double y = (maxIndex - i) * RowHeight;
                int noteInOctave = ((i % 12) + 12) % 12;
                bool isBlack = (noteInOctave == 1 || noteInOctave == 3 || noteInOctave == 6 || noteInOctave == 8 || noteInOctave == 10);
                Color lineColor;
                if (ThemeManager.CurrentTheme == "Light")
                {
                    lineColor = isBlack ? Color.FromRgb(200, 200, 200) : Color.FromRgb(180, 180, 180);
                }
                else if (ThemeManager.CurrentTheme == "Grey")
                {
                    lineColor = isBlack ? Color.FromRgb(80, 80, 80) : Color.FromRgb(100, 100, 100);
                }
                else
                {
                    lineColor = isBlack ? Color.FromRgb(35, 35, 45) : Color.FromRgb(50, 50, 60);
                }
                var line = new Line
                {
                    X1 = 0,
                    Y1 = y,
                    X2 = PianoRollCanvas.Width,
                    Y2 = y,
                    Stroke = new SolidColorBrush(lineColor),
                    StrokeThickness = 1,
                    IsHitTestVisible = false
                };
                PianoRollCanvas.Children.Add(line);
            }

            // columns  — with a snap-grid overlay at sub-bar subdivisions
            int div = (int)Math.Round(1.0 / _snapStep);
            if (div < 1) div = 1;
            if (div > 64) div = 64;   // cap visual clutter
            {
                // Covers the whole canvas rather than only BarsTotal, since the canvas may be
                // widened to the viewport. The loop is inclusive, so a 2560 px canvas at 40 px
                // draws bars 0–64.
                int maxBars = (int)Math.Ceiling(PianoRollCanvas.Width / ColWidth);
                for (int barIdx = 0; barIdx <= maxBars; barIdx++)
                {
                    for (int sub = 0; sub < div; sub++)
                    {
                        // x of subdivision sub in bar barIdx: at 40 px and 16 divisions, sub 4 of
                        // bar 2 is 80 + 10 = 90 px.
                        double x = barIdx * ColWidth + sub * (ColWidth / div);
                        bool isMajor = sub == 0;   // bar-boundary lines

                        Color lineColor;
                        // In each theme, bar lines use a higher alpha than the subdivision lines.
                        if (ThemeManager.CurrentTheme == "Light")
                        {
                            lineColor = isMajor
                                ? Color.FromArgb(120, 150, 150, 150)
                                : Color.FromArgb(60,  150, 150, 150);
                        }
                        else if (ThemeManager.CurrentTheme == "Grey")
                        {
                            lineColor = isMajor
                                ? Color.FromArgb(100, 20, 20, 20)
                                : Color.FromArgb(40,  20, 20, 20);
                        }
                        else
                        {
                            lineColor = isMajor
                                ? Color.FromArgb(100, 50, 50, 65)
                                : Color.FromArgb(30,  50, 50, 65);
                        }
                        // Grid lines ignore hit testing, so clicks pass through to the canvas.
                        var line = new Line
                        {
                            X1 = x,
                            Y1 = 0,
                            X2 = x,
                            Y2 = PianoRollCanvas.Height,
                            Stroke = new SolidColorBrush(lineColor),
                            StrokeThickness = 1,
                            IsHitTestVisible = false
                        };
                        PianoRollCanvas.Children.Add(line);
                    }
                }
            }
        }

        // ===== DRAW NOTES (USING CACHE MAP) =====
        private void DrawNotes()
        {
            if (_clip == null) return;
            _clip.MidiNotes ??= new List<MidiNote>();
            // Ghost notes are added first so the real notes draw over them.
            DrawGhostNotes();
            foreach (var note in _clip.MidiNotes)
            {
                // Skip corrupt/NaN-valued notes.
                if (note == null || double.IsNaN(note.StartBar) || double.IsNaN(note.LengthBars)) continue;
                var noteVisual = CreateNoteVisual(note);
                // Registers the Border so selection restyling, drag updates and the marquee test
                // can find it by note.
                _noteBorders[note] = noteVisual;
                PianoRollCanvas.Children.Add(noteVisual);
            }
        }

        private Border CreateNoteVisual(MidiNote note)
        {
            // Geometry: x = start * 40 and y = (96 - pitch) * 16, so a note at bar 2, pitch 60,
            // length 0.25 sits at (80, 576) and is 10 px wide. Very short notes are widened to 4
            // px so they stay visible.
            double x = note.StartBar * ColWidth;
            double y = (MaxPitch - note.Pitch) * RowHeight;
            double width = Math.Max(4, note.LengthBars * ColWidth);
            // One pixel shorter than the row, so notes on adjacent rows stay visually separate.
            double height = RowHeight - 1;

            // Selected notes are yellow and the others purple; UpdateNoteVisual and
            // UpdateSelectionVisuals use the same two colours.
            bool isSelected = _selectedNotes.Contains(note);

            var noteBorder = new Border
            {
                Width = width,
                Height = height,
                Background = new SolidColorBrush(isSelected ? Color.FromRgb(255, 200, 0) : Color.FromRgb(168, 85, 247)),
                CornerRadius = new CornerRadius(2),
                Tag = note,
                Cursor = _currentTool == ToolType.Cursor ? Cursors.SizeAll : Cursors.Pen,
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(1)
            };

            // Resize edges on both sides so the note's start and length can
            // be adjusted. Hidden on very narrow notes (<14px) so
            // single-step notes stay clickable.
            var container = new Grid();
            if (width >= 14)
            {
                // Each handle carries the note in its Tag so the resize handler can find the note
                // and its Border.
                var resizeLeft = new Border
                {
                    Width = 5,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = Brushes.Transparent,  // fully invisible
                    Cursor = Cursors.SizeWE,
                    Tag = note
                };
                // The left handle goes through NoteResizeLeft so the shared handler knows which
                // edge was pressed.
                resizeLeft.MouseLeftButtonDown += NoteResizeLeft_MouseLeftButtonDown;
                container.Children.Add(resizeLeft);

                var resizeRight = new Border
                {
                    Width = 5,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Background = Brushes.Transparent,  // fully invisible
                    Cursor = Cursors.SizeWE,
                    Tag = note
                };
                resizeRight.MouseLeftButtonDown += NoteResize_MouseLeftButtonDown;
                container.Children.Add(resizeRight);
            }

            noteBorder.Child = container;

            // The Border handles its own press. Its handler marks the event handled for the
            // Cursor, Pencil and Brush tools, so the canvas press handler does not also run.
            noteBorder.MouseLeftButtonDown += Note_MouseLeftButtonDown;
            noteBorder.MouseMove += Note_MouseMove;
            noteBorder.MouseLeftButtonUp += Note_MouseLeftButtonUp;

            Canvas.SetLeft(noteBorder, x);
            Canvas.SetTop(noteBorder, y);

            return noteBorder;
        }

        /// <summary>
        /// Moves and restyles an existing Border in place during a drag, instead of rebuilding the
        /// canvas; notes without a Border from the last draw are skipped.
        /// </summary>
        private void UpdateNoteVisual(MidiNote note)
        {
            if (!_noteBorders.TryGetValue(note, out var b)) return;

            double cx = note.StartBar * ColWidth;
            double cy = (MaxPitch - note.Pitch) * RowHeight;
            double width = Math.Max(4, note.LengthBars * ColWidth);

            Canvas.SetLeft(b, cx);
            Canvas.SetTop(b, cy);
            b.Width = width;
            b.Background = new SolidColorBrush(_selectedNotes.Contains(note) ? Color.FromRgb(255, 200, 0) : Color.FromRgb(168, 85, 247));
        }

        /// <summary>
        /// Restyles every drawn note by selection state without rebuilding anything.
        /// </summary>
        private void UpdateSelectionVisuals()
        {
            foreach (var kvp in _noteBorders)
            {
                var note = kvp.Key;
                var border = kvp.Value;
                bool isSelected = _selectedNotes.Contains(note);
                border.Background = new SolidColorBrush(isSelected ? Color.FromRgb(255, 200, 0) : Color.FromRgb(168, 85, 247));
            }
        }

        // ===== DRAW VELOCITY =====
        private void DrawVelocity()
        {
            if (_clip == null) return;
            _clip.MidiNotes ??= new List<MidiNote>();

            foreach (var note in _clip.MidiNotes)
            {
                if (note == null) continue;
                // Each stem rises from the lane bottom at y = 100 to the note's velocity. Velocity
                // 100 gives 100 / 127 * 80 ≈ 63 px, so the handle's centre sits near y = 37; stems
                // are drawn at X 0 and placed with Canvas.SetLeft.
                double x = note.StartBar * ColWidth;
                double barHeight = (note.Velocity / 127.0) * 80;

                var stem = new Line
                {
                    X1 = 0, Y1 = 100, X2 = 0, Y2 = 100 - barHeight,
                    Stroke = new SolidColorBrush(Color.FromRgb(168, 85, 247)),
                    StrokeThickness = 2,
                    Tag = note,
                    Cursor = Cursors.SizeNS
                };

                // The 8 px handle is offset 4 px both ways so its centre sits on the stem tip.
                var ellipse = new Ellipse
                {
                    Width = 8, Height = 8, Fill = Brushes.White,
                    Stroke = new SolidColorBrush(Color.FromRgb(168, 85, 247)),
                    StrokeThickness = 2, Tag = note,
                    Cursor = Cursors.SizeNS
                };

                Canvas.SetLeft(stem, x);
                Canvas.SetLeft(ellipse, x - 4);
                Canvas.SetTop(ellipse, 100 - barHeight - 4);

                // Only the ellipse takes input; the stem is found again by its Tag while dragging.
                ellipse.MouseLeftButtonDown += Velocity_MouseLeftButtonDown;
                ellipse.MouseMove += Velocity_MouseMove;
                ellipse.MouseLeftButtonUp += Velocity_MouseLeftButtonUp;

                VelocityCanvas.Children.Add(stem);
                VelocityCanvas.Children.Add(ellipse);
            }
        }

        // ===== MOUSE HANDLERS =====
        #region Mouse & 100% Edit
        private void DrawNoteAtPosition(Point pos)
        {
            if (_clip == null) return;
            _clip.MidiNotes ??= new List<MidiNote>();
            // Turns a canvas point into a bar and a pitch. With snap on, the bar rounds to the
            // nearest step: x = 93 at 40 px is 2.325 bars, which at 1/16 is 37.2 steps, rounded to
            // 37, so bar 2.3125.
            double fineBar = pos.X / ColWidth;
            double bar = SnapCheckBox?.IsChecked == true
                         ? Math.Round(fineBar / _snapStep) * _snapStep
                         : fineBar;

            // The row index is truncated, so y = 590 is row 36 and pitch 60; the clamp keeps
            // clicks above or below the grid inside 24–96.
            int pitch = MaxPitch - (int)(pos.Y / RowHeight);
            pitch = Math.Clamp(pitch, MinPitch, MaxPitch);
            if (bar < 0) bar = 0;

            var toAdd = new List<MidiNote>();

            // A note is added only if no note of the same pitch starts within 0.01 bars, so
            // stroking over one spot does not stack duplicates. The length is the snap step but at
            // least 1/16: a 1/4 snap draws quarter-bar notes, while 1/32 and 1/100 both draw 1/16.
            if (_chordIntervals.Length == 0)
            {
                if (!_clip.MidiNotes.Any(n => Math.Abs(n.StartBar - bar) < 0.01 && n.Pitch == pitch))
                    toAdd.Add(new MidiNote { Pitch = pitch, StartBar = bar, LengthBars = Math.Max(1 / 16.0, _snapStep), Velocity = 100 });
            }
            else
            {
                // Chord mode adds each interval above the clicked pitch and skips tones outside
                // 24–96, so a major triad on 94 yields only 94.
                foreach (int interval in _chordIntervals)
                {
                    int p = pitch + interval;
                    if (p >= MinPitch && p <= MaxPitch && !_clip.MidiNotes.Any(n => Math.Abs(n.StartBar - bar) < 0.01 && n.Pitch == p))
                        toAdd.Add(new MidiNote { Pitch = p, StartBar = bar, LengthBars = Math.Max(1 / 16.0, _snapStep), Velocity = 100 });
                }
            }

            if (toAdd.Count > 0)
            {
                // The first note of a stroke pushes one undo entry; the rest of the stroke reuses
                // it until the mouse is released.
                if (!_strokeUndo)
                {
                    _pushUndoAction?.Invoke();
                    _strokeUndo = true;
                }
                foreach (var note in toAdd) _clip.MidiNotes.Add(note);
                // Only the clicked pitch is previewed, in chord mode as well.
                _previewNoteAction?.Invoke(pitch);
                // A full redraw after each addition keeps the Border map in step with the note
                // list.
                DrawPianoRoll();
                _onNotesChangedAction?.Invoke();
            }
        }

        /// <summary>Faint ghost notes for all other MIDI clips on the project,
        /// shifted onto this clip's coordinate system. Visual reference only.</summary>
        private void DrawGhostNotes()
        {
            if (GhostCheck?.IsChecked != true || _project == null || _clip == null) return;
            foreach (var other in _project.Clips)
            {
                if (other == _clip || !other.IsMidi || other.MidiNotes == null) continue;
                foreach (var n in other.MidiNotes)
                {
                    if (n.Pitch < MinPitch || n.Pitch > MaxPitch) continue;
                    // Converts the other clip's note into this clip's bar coordinates: with the
                    // other clip at bar 5, the note at 1 and this clip at 3, the start is 3.
                    double start = other.StartBar + n.StartBar - _clip.StartBar;
                    double end = start + n.LengthBars;
                    // Notes wholly before this clip's start or from BarsTotal on are skipped.
                    // Partly visible notes are cut to the 0–BarsTotal span and kept at least 2 px
                    // wide.
                    if (end <= 0 || start >= BarsTotal) continue;
                    double ghostX = Math.Max(0, start) * ColWidth;
                    double ghostW = Math.Max(2, (Math.Min(BarsTotal, end) - Math.Max(0, start)) * ColWidth);
                    double ghostY = (MaxPitch - n.Pitch) * RowHeight;
                    // Not hit-testable, so ghosts take no clicks; being Rectangles, they are also
                    // passed over by the eraser's Border search.
                    var r = new Rectangle
                    {
                        Width = ghostW,
                        Height = Math.Max(2, RowHeight - 3),
                        Fill = new SolidColorBrush(Color.FromArgb(70, 180, 180, 200)),
                        IsHitTestVisible = false,
                        RadiusX = 2, RadiusY = 2
                    };
                    Canvas.SetLeft(r, ghostX);
                    Canvas.SetTop(r, ghostY + 1);
                    PianoRollCanvas.Children.Add(r);
                }
            }
        }

        /// <summary>Whether a pitch-class is part of the current key+scale.
        /// When no scale is chosen (ScaleCombo index 0) every note counts.</summary>
        private bool InScale(int pitch)
        {
            if (_scale.Length == 0) return true;
            // Pitch class relative to the key root: root 2 and pitch 66 give (6 - 2 + 12) % 12 =
            // 4, which is in MajorScale.
            int pc = ((pitch % 12) - _keyRoot + 12) % 12;
            for (int i = 0; i < _scale.Length; i++)
                if (_scale[i] == pc) return true;
            return false;
        }

        private void SliceAt(Point pos)
        {
            if (_clip?.MidiNotes == null) return;
            double fineBar = pos.X / ColWidth;
            // The cut position uses the same snapping as drawing.
            double cut = SnapCheckBox?.IsChecked == true
                         ? Math.Round(fineBar / _snapStep) * _snapStep
                         : fineBar;
            int pitch = Math.Clamp(MaxPitch - (int)(pos.Y / RowHeight), MinPitch, MaxPitch);
            // Picks the last matching note in the list, which is the one drawn on top. The note
            // must have the clicked pitch and contain the cut more than 1/128 bar from either end,
            // so no near-zero piece results.
            var hit = _clip.MidiNotes.LastOrDefault(n =>
                n.Pitch == pitch && cut > n.StartBar + 1.0/128 && cut < n.StartBar + n.LengthBars - 1.0/128);
            if (hit == null) return;
            _pushUndoAction?.Invoke();
            // The hit note is shortened to end at the cut, and a new note with the same pitch and
            // velocity covers the rest: start 1, length 1 and a cut at 1.5 give 1–1.5 and 1.5–2.
            double oldEnd = hit.StartBar + hit.LengthBars;
            hit.LengthBars = cut - hit.StartBar;
            _clip.MidiNotes.Add(new MidiNote
            {
                Pitch = hit.Pitch,
                StartBar = cut,
                LengthBars = oldEnd - cut,
                Velocity = hit.Velocity
            });
            DrawPianoRoll();
            _onNotesChangedAction?.Invoke();
        }

        /// <summary>Snap note starts to the current grid.</summary>
        private void QuantizeNotes()
        {
            if (_clip?.MidiNotes == null || _clip.MidiNotes.Count == 0) return;
            // Acts on the selection, or on every note when nothing is selected.
            var targets = _selectedNotes.Count > 0
                ? _selectedNotes.ToList()
                : _clip.MidiNotes.ToList();
            _pushUndoAction?.Invoke();
            foreach (var n in targets)
            {
                // Rounds the start to the nearest step and clamps it at 0; the 0.001 floor keeps
                // the divisor above zero. At a 1/4 step, 1.3 becomes round(5.2) * 0.25 = 1.25;
                // .NET rounds halves to even, so 1.375 becomes round(5.5) = 6, giving 1.5.
                n.StartBar = Math.Max(0, Math.Round(n.StartBar / Math.Max(0.001, _snapStep)) * _snapStep);
                // Leave lengths alone so legato passages keep their phrasing.
            }
            DrawPianoRoll();
            _onNotesChangedAction?.Invoke();
        }

        private void PianoRollCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_clip == null) return;
            // Clearing and retaking focus makes this control the keyboard target, so shortcuts
            // work after clicking the grid.
            Keyboard.ClearFocus();
            Focus();  // make the piano roll keyboard host

            // Pencil always draws; Brush draws on click AND double-click
            if (_currentTool == ToolType.Pencil || _currentTool == ToolType.Brush || e.ClickCount == 2)
            {
                // A double-click draws in any tool. _strokeUndo is reset so the first note of this
                // stroke pushes its own undo entry.
                _isDrawingPencil = true;
                _strokeUndo = false;
                DrawNoteAtPosition(e.GetPosition(PianoRollCanvas));
                e.Handled = true;
            }
            else if (_currentTool == ToolType.Slice)
            {
                SliceAt(e.GetPosition(PianoRollCanvas));
                e.Handled = true;
            }
            else if (_currentTool == ToolType.Eraser)
            {
                // Finds the note Border under the mouse. Ghosts are Rectangles and grid lines are
                // Lines, so only note Borders can match.
                var noteBorder = PianoRollCanvas.Children.OfType<Border>().FirstOrDefault(b => b.IsMouseOver);
                if (noteBorder != null && noteBorder.Tag is MidiNote note)
                {
                    _pushUndoAction?.Invoke();
                    _clip.MidiNotes.Remove(note);
                    _selectedNotes.Remove(note);
                    DrawPianoRoll();
                    _onNotesChangedAction?.Invoke();
                }
                e.Handled = true;
            }
            else if (_currentTool == ToolType.Cursor)
            {
                // Without Ctrl or Shift, a press on empty grid clears the selection; with either
                // held, the marquee adds to the existing selection.
                if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
                {
                    _selectedNotes.Clear();
                    UpdateSelectionVisuals();
                }
                _marqueeStart = e.GetPosition(PianoRollCanvas);
                _isMarqueeActive = false;
                // Capturing the mouse keeps move and release events coming here while the marquee
                // is dragged outside the canvas.
                PianoRollCanvas.CaptureMouse();
                e.Handled = true;
            }
        }

        private void PianoRollCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Only Pencil and Brush keep drawing while the mouse moves, so a double-click in
            // another tool adds a single note; a stroke released outside the canvas draws no more.
            if (_isDrawingPencil && e.LeftButton == MouseButtonState.Pressed && (_currentTool == ToolType.Pencil || _currentTool == ToolType.Brush))
            {
                DrawNoteAtPosition(e.GetPosition(PianoRollCanvas));
                return;
            }

            if (PianoRollCanvas.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            {
                if (_currentTool == ToolType.Cursor && !_isDragging && !_isResizing)
                {
                    Point pos = e.GetPosition(PianoRollCanvas);
                    double diffX = Math.Abs(pos.X - _marqueeStart.X);
                    double diffY = Math.Abs(pos.Y - _marqueeStart.Y);

                    if (!_isMarqueeActive)
                    {
                        // The marquee only appears after the pointer moves more than 3 px, so a
                        // plain click just clears the selection.
                        if (diffX > 3 || diffY > 3)
                        {
                            _isMarqueeActive = true;
                            _marqueeRect = new Rectangle
                            {
                                Stroke = Brushes.White,
                                StrokeThickness = 1,
                                Fill = new SolidColorBrush(Color.FromArgb(40, 123, 72, 255)),
                                IsHitTestVisible = false
                            };
                            PianoRollCanvas.Children.Add(_marqueeRect);
                        }
                    }

                    if (_isMarqueeActive && _marqueeRect != null)
                    {
                        // The top-left corner is the smaller coordinate of the start and current
                        // points, so dragging in any direction gives a positive-size rectangle.
                        double rectX = Math.Min(_marqueeStart.X, pos.X);
                        double rectY = Math.Min(_marqueeStart.Y, pos.Y);
                        Canvas.SetLeft(_marqueeRect, rectX);
                        Canvas.SetTop(_marqueeRect, rectY);
                        _marqueeRect.Width = diffX;
                        _marqueeRect.Height = diffY;
                    }
                }
            }
        }

        private void PianoRollCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDrawingPencil = false;
            _strokeUndo = false;  // end the stroke — next paint is a fresh undo entry

            if (PianoRollCanvas.IsMouseCaptured)
                PianoRollCanvas.ReleaseMouseCapture();

            // Selects each note whose Border overlaps the marquee in canvas coordinates. The
            // comparisons are strict, so Borders that only touch an edge are not selected.
            if (_isMarqueeActive && _marqueeRect != null)
            {
                double rectX = Canvas.GetLeft(_marqueeRect);
                double rectY = Canvas.GetTop(_marqueeRect);
                double rectW = _marqueeRect.Width;
                double rectH = _marqueeRect.Height;

                foreach (var kvp in _noteBorders)
                {
                    double nx = Canvas.GetLeft(kvp.Value);
                    double ny = Canvas.GetTop(kvp.Value);
                    double nw = kvp.Value.Width;
                    double nh = kvp.Value.Height;

                    if (nx < rectX + rectW && nx + nw > rectX && ny < rectY + rectH && ny + nh > rectY)
                    {
                        _selectedNotes.Add(kvp.Key);
                    }
                }

                // Removes the temporary rectangle; the selected notes are restyled, not redrawn.
                PianoRollCanvas.Children.Remove(_marqueeRect);
                _marqueeRect = null;
                _isMarqueeActive = false;

                UpdateSelectionVisuals();
            }
        }

        private void Note_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The eraser and the slice tool act on the canvas's own press.
            if (_currentTool == ToolType.Eraser || _currentTool == ToolType.Slice) return;
            // The note comes from the Border's Tag, set in CreateNoteVisual.
            if (!(sender is Border noteBorder) || !(noteBorder.Tag is MidiNote midi)) return;

            Keyboard.ClearFocus();
            Focus();

            bool isToggle = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool isAdd = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            if (isToggle)
            {
                if (_selectedNotes.Contains(midi)) _selectedNotes.Remove(midi);
                else _selectedNotes.Add(midi);
                UpdateSelectionVisuals();
                e.Handled = true;
                return;  // Ctrl+click only toggles selection, no drag
            }

            // Shift adds to existing selection. Without Shift: keep the
            // current selection when grabbing an already-selected note so
            // multi-selection → drag works; otherwise collapse to this note.
            if (isAdd) _selectedNotes.Add(midi);
            else if (!_selectedNotes.Contains(midi))
            {
                _selectedNotes.Clear();
                _selectedNotes.Add(midi);
            }
            UpdateSelectionVisuals();
            // An undo entry is pushed on every press, even if the note then does not move.
            _pushUndoAction?.Invoke();

            _isDragging = true;
            _isResizing = false;
            _activeNote = midi;
            _dragStartPoint = e.GetPosition(PianoRollCanvas);
            _initialNoteLength = midi.LengthBars;
            _initialNotePitch = midi.Pitch;

            // Snapshots each selected note's start and pitch; each move adds the total mouse delta
            // to these values.
            _dragInitialStarts.Clear();
            _dragInitialPitches.Clear();
            foreach (var selected in _selectedNotes)
            {
                _dragInitialStarts[selected] = selected.StartBar;
                _dragInitialPitches[selected] = selected.Pitch;
            }

            // Capture on the Border keeps Note_MouseMove receiving events after the pointer leaves
            // the note.
            noteBorder.CaptureMouse();
            e.Handled = true;
        }

        // Left-edge handle sets a flag before delegating, since WPF can't
        // differentiate per-handler on the same Border.
        private bool _armLeftResize;

        private void NoteResizeLeft_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _armLeftResize = true;
            NoteResize_MouseLeftButtonDown(sender, e);   // reuse, but flag has already been set
        }

        private void NoteResize_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Consumes the one-shot flag set by the left handle; a press on the right handle finds
            // it false.
            _resizeFromLeft = _armLeftResize;
            _armLeftResize = false;

            // The eraser leaves the press unhandled, so it bubbles on to the canvas handler, which
            // deletes the note.
            if (_currentTool == ToolType.Eraser) return;
            if (!(sender is Border handle)) return;
            if (!(handle.Tag is MidiNote note)) return;
            if (!_noteBorders.TryGetValue(note, out Border? parent)) return;   // ✅ No Linq scan

            Keyboard.ClearFocus();
            Focus();

            // Pressing an unselected note's handle makes that note the only selection; a selected
            // one resizes the whole selection.
            if (!_selectedNotes.Contains(note))
            {
                _selectedNotes.Clear();
                _selectedNotes.Add(note);
                UpdateSelectionVisuals();
            }

            _pushUndoAction?.Invoke();

            _isResizing = true;
            _isDragging = false;
            _activeNote = note;
            _dragStartPoint = e.GetPosition(PianoRollCanvas);
            _initialNoteLength = note.LengthBars;

            // Both lengths and starts are snapshotted because a left-edge resize changes both.
            _dragInitialLengths.Clear();
            _dragInitialStarts.Clear();
            foreach (var selected in _selectedNotes)
            {
                _dragInitialLengths[selected] = selected.LengthBars;
                _dragInitialStarts[selected] = selected.StartBar;
            }

            // Capture goes to the note's Border rather than the 5 px handle, since Note_MouseMove
            // is attached to the Border.
            parent.CaptureMouse();
            e.Handled = true;
        }       

        private void Note_MouseMove(object sender, MouseEventArgs e)
        {
            if (_activeNote == null || _currentTool == ToolType.Eraser) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;

            Point pos = e.GetPosition(PianoRollCanvas);
            double dx = pos.X - _dragStartPoint.X;
            double dy = pos.Y - _dragStartPoint.Y;

            if (_isResizing)
            {
                // Resize delta in bars from the press. Snapping rounds the delta, not the edge
                // position, so an off-grid note keeps its offset from the grid.
                double newBarDelta = dx / ColWidth;
                if (SnapCheckBox.IsChecked == true)
                    newBarDelta = Math.Round(newBarDelta / _snapStep) * _snapStep;
                foreach (var n in _selectedNotes)
                {
                    if (!_dragInitialLengths.TryGetValue(n, out double initLen)) continue;

                    if (_resizeFromLeft && _dragInitialStarts.TryGetValue(n, out double initStart))
                    {
                        // Left-edge dragged: start moves, length shrinks by same delta
                        double newLen = Math.Max(1.0 / 64.0, initLen - newBarDelta);
                        // The end stays fixed: start 2, length 1 and a +0.25 delta give length
                        // 0.75 and start 2.25. The 1/64-bar length floor stops the edge just
                        // before the end, and the start is clamped at 0.
                        double newStart = initStart + (initLen - newLen);
                        n.StartBar = Math.Max(0, newStart);
                        n.LengthBars = newLen;
                    }
                    else
                    {
                        // Only the length changes: 1 + 0.5 = 1.5, and dragging leftward stops at
                        // 1/64 bar.
                        n.LengthBars = Math.Max(1.0 / 64.0, initLen + newBarDelta);
                    }
                    UpdateNoteVisual(n);
                }
            }
            else if (_isDragging)
            {
                double newBarDelta = dx / ColWidth;
                // Pitch moves by whole rows, rounded: 20 px down is 1.25 rows, so one row, and the
                // pitch drops by 1 because y grows downward.
                int rowDelta = (int)Math.Round(dy / RowHeight);
                if (SnapCheckBox.IsChecked == true)
                    newBarDelta = Math.Round(newBarDelta / _snapStep) * _snapStep;

                foreach (var n in _selectedNotes)
                {
                    if (_dragInitialStarts.TryGetValue(n, out double initStart))
                    {
                        // Starts are clamped at 0 and pitches to 24–96 separately for each note,
                        // so in a group drag a note that reaches a limit stops there while the
                        // others keep moving.
                        n.StartBar = Math.Max(0, initStart + newBarDelta);
                    }
                    if (_dragInitialPitches.TryGetValue(n, out int initPitch))
                    {
                        n.Pitch = Math.Clamp(initPitch - rowDelta, MinPitch, MaxPitch);
                    }
                    UpdateNoteVisual(n);
                }
            }
        }

        private void Note_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ends any drag or resize and drops the snapshots. The notes were already changed in
            // place during the moves, so the change is only reported here.
            _isDragging = false;
            _isResizing = false;
            _resizeFromLeft = false;
            _activeNote = null;

            _dragInitialStarts.Clear();
            _dragInitialPitches.Clear();
            _dragInitialLengths.Clear();

            if (sender is Border noteBorder)
                noteBorder.ReleaseMouseCapture();
            _onNotesChangedAction?.Invoke();
        }

        private void Velocity_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Ellipse handle)) return;
            if (!(handle.Tag is MidiNote note)) return;
            Keyboard.ClearFocus();
            Focus();
            // Undo is pushed once at the press; the moves then write the velocity straight into
            // the note.
            _pushUndoAction?.Invoke();
            _isDraggingVelocity = true;
            _activeNote = note;
            handle.CaptureMouse();
            e.Handled = true;
        }

        private void Velocity_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingVelocity || _activeNote == null) return;
            Point pos = e.GetPosition(VelocityCanvas);
            // Inverse of the lane mapping: y = 37 gives (100 - 37) / 80 * 127 ≈ 100. Points above
            // y = 20 exceed 127 and points below y = 100 go negative, so the clamp keeps the value
            // in 1–127.
            int newVel = (int)((100 - pos.Y) / 80 * 127);
            _activeNote.Velocity = Math.Clamp(newVel, 1, 127);
            double barHeight = ((_activeNote.Velocity / 127.0) * 80);

            if (sender is Ellipse ellipse)
            {
                Canvas.SetTop(ellipse, 100 - barHeight - 4);
                foreach (var child in VelocityCanvas.Children)
                {
                    // Finds the stem by comparing its Tag with the note by reference, and moves
                    // its top to match the handle.
                    if (child is Line line && line.Tag == _activeNote)
                        line.Y2 = 100 - barHeight;
                }
            }
        }

        private void Velocity_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingVelocity = false;
            _activeNote = null;
            if (sender is Ellipse handle)
                handle.ReleaseMouseCapture();
            _onNotesChangedAction?.Invoke();
        }

        private void GridScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl+wheel zooms in steps of 1.2×, clamped to 10–200 px per bar: 40, then 48,
                // then 57.6. At a limit the change is under 0.1 px and the redraw is skipped;
                // without Ctrl the wheel scrolls as usual.
                double zoomFactor = e.Delta > 0 ? 1.2 : (1.0 / 1.2);
                double newColWidth = Math.Clamp(ColWidth * zoomFactor, 10, 200);

                if (Math.Abs(newColWidth - ColWidth) > 0.1)
                {
                    ColWidth = newColWidth;
                    DrawPianoRoll(); // Redraw everything at the new zoom level
                }
                e.Handled = true;
            }
        }

        #endregion
        private void UpdateToolUI()
        {
            // Highlights the current tool's button and sets the canvas cursor: No for the eraser,
            // Cross for slice, Pen for pencil and brush, Arrow otherwise. Returns early if the
            // named buttons are not available.
            if (ToolCursor == null) return;
            var activeFill = new SolidColorBrush(Color.FromRgb(123, 72, 255));
            ToolCursor.Background = _currentTool == ToolType.Cursor ? activeFill : Brushes.Transparent;
            ToolPencil.Background = _currentTool == ToolType.Pencil ? activeFill : Brushes.Transparent;
            ToolBrush.Background = _currentTool == ToolType.Brush ? activeFill : Brushes.Transparent;
            ToolEraser.Background = _currentTool == ToolType.Eraser ? activeFill : Brushes.Transparent;
            ToolSlice.Background = _currentTool == ToolType.Slice ? activeFill : Brushes.Transparent;
            PianoRollCanvas.Cursor = _currentTool == ToolType.Eraser ? Cursors.No : _currentTool == ToolType.Slice ? Cursors.Cross : ((_currentTool == ToolType.Pencil || _currentTool == ToolType.Brush) ? Cursors.Pen : Cursors.Arrow);
        }
        private void ToolCursor_Click(object sender, RoutedEventArgs e) { _currentTool = ToolType.Cursor; UpdateToolUI(); }
        /// <summary>
        /// Clicking the active tool's button again returns to the Cursor tool; the Cursor button
        /// only selects.
        /// </summary>
        private void ToolPencil_Click(object sender, RoutedEventArgs e) { _currentTool = _currentTool == ToolType.Pencil ? ToolType.Cursor : ToolType.Pencil; UpdateToolUI(); }
        private void ToolBrush_Click(object sender, RoutedEventArgs e) { _currentTool = _currentTool == ToolType.Brush ? ToolType.Cursor : ToolType.Brush; UpdateToolUI(); }
        private void ToolEraser_Click(object sender, RoutedEventArgs e) { _currentTool = _currentTool == ToolType.Eraser ? ToolType.Cursor : ToolType.Eraser; UpdateToolUI(); }
        private void ToolSlice_Click(object sender, RoutedEventArgs e) { _currentTool = _currentTool == ToolType.Slice ? ToolType.Cursor : ToolType.Slice; UpdateToolUI(); }

        // Quantize button forwards to QuantizeNotes (lengths and
        // velocities are left alone).
        private void Quantize_Click(object sender, RoutedEventArgs e) => QuantizeNotes();

        // Ghost checkbox in the bottom bar — redraw so other clips'
        // notes appear / go away.
        private void Ghost_Changed(object sender, RoutedEventArgs e)
        {
            if (_clip != null) DrawPianoRoll();
        }

        private void ScaleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ScaleCombo == null || KeyCombo == null) return;
            // Index 0 or any unlisted index clears the scale. The key index is clamped to a pitch
            // class 0–11 and used as the root.
            switch (ScaleCombo.SelectedIndex)
            {
                case 1: _scale = MajorScale; break;
                case 2: _scale = MinorScale; break;
                case 3: _scale = PentatonicScale; break;
                default: _scale = Array.Empty<int>(); break;
            }
            _keyRoot = Math.Clamp(KeyCombo.SelectedIndex, 0, 11);
            if (_clip != null) DrawPianoRoll();
        }

        private void SnapCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PianoRollCanvas == null) return;
            // Snap steps by index: 1/4, 1/8, 1/16 and 1/32 bar, and any other index 1/100, which
            // is close to free placement. The redraw updates the grid subdivisions.
            if (SnapCombo.SelectedIndex == 0) _snapStep = 1.0 / 4.0;
            else if (SnapCombo.SelectedIndex == 1) _snapStep = 1.0 / 8.0;
            else if (SnapCombo.SelectedIndex == 2) _snapStep = 1.0 / 16.0;
            else if (SnapCombo.SelectedIndex == 3) _snapStep = 1.0 / 32.0;
            else _snapStep = 1.0 / 100.0;
            DrawPianoRoll();
        }
        private void ChordCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Chord shapes in semitones above the clicked pitch: major, minor, diminished and
            // augmented triads, then a suspended fourth. An index outside 0–5 keeps the previous
            // chord.
            if (ChordCombo.SelectedIndex == 0) _chordIntervals = new int[] { };
            else if (ChordCombo.SelectedIndex == 1) _chordIntervals = new int[] { 0, 4, 7 };
            else if (ChordCombo.SelectedIndex == 2) _chordIntervals = new int[] { 0, 3, 7 };
            else if (ChordCombo.SelectedIndex == 3) _chordIntervals = new int[] { 0, 3, 6 };
            else if (ChordCombo.SelectedIndex == 4) _chordIntervals = new int[] { 0, 4, 8 };
            else if (ChordCombo.SelectedIndex == 5) _chordIntervals = new int[] { 0, 5, 7 };
        }
        private void GridScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Keeps the key column aligned vertically, and the velocity lane and ruler
            // horizontally, with the grid's scroll position.
            KeysScroll.ScrollToVerticalOffset(GridScroll.VerticalOffset);
            VelocityScroll.ScrollToHorizontalOffset(GridScroll.HorizontalOffset);
            if (PianoRollRulerTranslate != null)
                PianoRollRulerTranslate.X = -GridScroll.HorizontalOffset;
        }

        /// <summary>
        /// A copied note kept apart from the model; RelStart counts bars from the earliest copied
        /// note, so the block can be placed anywhere.
        /// </summary>
        private struct CopiedNote
        {
            public double RelStart;
            public double Length;
            public int Pitch;
            public int Velocity;
        }

        /// <summary>
        /// The editing tools; the keys 1–5 select them in this order.
        /// </summary>
        private enum ToolType
        {
            Cursor,
            Pencil,
            Brush,
            Eraser,
            Slice
        }
    }
}
