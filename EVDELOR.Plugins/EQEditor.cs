/*
 * Builds a WPF editor panel for an equaliser. The panel has a header with a title, a one-entry
 * preset list and a bypass toggle. Below it sits an EQCanvas that a DispatcherTimer repaints about
 * 30 times a second, and under that a row of cards: four band cards with frequency and gain knobs,
 * a high-cut card and an output-gain card. Each knob reads the band's current tuple from the EQ
 * and writes it back with one field changed, then repaints the canvas. The canvas raises
 * NodeDragged through TriggerNodeDragged; one handler writes the dragged values to the EQ, and
 * each card has its own handler that moves its knobs and labels to match.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;

namespace EVDELOR.Plugins
{
    internal class EQEditor : Border
    {
        /// <summary>
        /// Arguments are band index, frequency and gain. Indices 0 to 3 are the low shelf, two
        /// peaks and high shelf, and 4 is the high cut. The card handlers are added in AddCard and
        /// AddCutCard, before BuildCards adds the handler that writes to the EQ.
        /// </summary>
        public event Action<int, double, double> NodeDragged;
        /// <summary>
        /// Public so that code holding this editor, such as the canvas built below, can raise the
        /// event. It does nothing when no handler is attached.
        /// </summary>
        public void TriggerNodeDragged(int index, double freq, double gain)
        {
            NodeDragged?.Invoke(index, freq, gain);
        }
        private EvdelorEQ _eq;
        private EQCanvas _canvas;
        private System.Windows.Threading.DispatcherTimer _timer;

        public EQEditor(EvdelorEQ eq, PluginState state)
        {
            _eq = eq;
            Background = new SolidColorBrush(Color.FromRgb(10, 14, 26));
            CornerRadius = new CornerRadius(10);
            BorderBrush = new SolidColorBrush(Color.FromRgb(0, 229, 255));
            BorderThickness = new Thickness(1);
            Width = 900;
            Height = 480;

            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(140) });
            Child = mainGrid;

            BuildHeader(mainGrid);
            
            // The canvas gets the editor itself as well as the EQ, which gives it a route back
            // into TriggerNodeDragged.
            _canvas = new EQCanvas(_eq, this);
            Grid.SetRow(_canvas, 1);
            mainGrid.Children.Add(_canvas);

            BuildCards(mainGrid);

            // 33 ms gives roughly 30 repaints per second. The canvas is invalidated on every tick
            // whether or not any value changed.
            _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += (s, e) => {
                _canvas.InvalidateVisual();
            };
            _timer.Start();
            
            // Stops the timer when the panel leaves the visual tree, so ticks no longer invalidate
            // a detached canvas.
            this.Unloaded += (s, e) => _timer.Stop();
        }

        private void BuildHeader(Grid mainGrid)
        {
            var headerDock = new Grid { Margin = new Thickness(15, 0, 15, 0) };
            headerDock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerDock.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerDock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleBlock = new TextBlock { Text = "EVDELOR EQ", Foreground = new SolidColorBrush(Color.FromRgb(0,229,255)), FontSize=18, FontWeight=FontWeights.Bold, VerticalAlignment=VerticalAlignment.Center };
            Grid.SetColumn(titleBlock, 0);

            var presetCombo = new ComboBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            presetCombo.Background = new SolidColorBrush(Color.FromRgb(17, 26, 45)); 
            presetCombo.Foreground = Brushes.White;
            presetCombo.BorderThickness = new Thickness(0);
            presetCombo.Items.Add("Default Preset");
            presetCombo.SelectedIndex = 0;
            Grid.SetColumn(presetCombo, 1);

            // The starting colour shows the bypass state: gray when bypassed, cyan when the EQ is
            // active.
            var bypassBtn = new Button { 
                Content = "⏻", 
                Foreground = _eq.GetBypass() ? Brushes.Gray : new SolidColorBrush(Color.FromRgb(0,229,255)), 
                Background = Brushes.Transparent, 
                BorderThickness = new Thickness(0), 
                FontSize = 20,
                Cursor = Cursors.Hand
            };
            bypassBtn.Click += (s, e) => {
                // The new state is read from the EQ on each click rather than kept in a local
                // flag, so the toggle follows the EQ's current value.
                bool bp = !_eq.GetBypass();
                _eq.SetBypass(bp);
                bypassBtn.Foreground = bp ? Brushes.Gray : new SolidColorBrush(Color.FromRgb(0,229,255));
            };
            Grid.SetColumn(bypassBtn, 2);

            headerDock.Children.Add(titleBlock);
            headerDock.Children.Add(presetCombo);
            headerDock.Children.Add(bypassBtn);
            Grid.SetRow(headerDock, 0);
            mainGrid.Children.Add(headerDock);
        }

        private void BuildCards(Grid mainGrid)
        {
            // Six columns hold the four band cards, the high-cut card and the output card, one
            // card per column.
            var grid = new UniformGrid { Columns = 6, Margin = new Thickness(10, 0, 10, 10) };

            // The last two arguments are the band's frequency range in Hz, which the knob spans on
            // a log scale. For example, the low shelf spans 20 to 2000.
            AddCard(grid, 0, "Low Shelf", Color.FromRgb(0, 229, 255), _eq.GetLow, (f, g, on) => _eq.SetLow(f, g, on), 20, 2000);
            AddCard(grid, 1, "Peak 1", Color.FromRgb(59, 130, 246), _eq.GetP1, (f, g, on) => _eq.SetP1(f, g, on), 100, 8000);
            AddCard(grid, 2, "Peak 2", Color.FromRgb(168, 85, 247), _eq.GetP2, (f, g, on) => _eq.SetP2(f, g, on), 200, 16000);
            AddCard(grid, 3, "High Shelf", Color.FromRgb(16, 185, 129), _eq.GetHi, (f, g, on) => _eq.SetHi(f, g, on), 1000, 20000);
            AddCutCard(grid, 4);

            var outCard = CreateCardBase("Output", Color.FromRgb(255, 255, 255));
            // Output gain runs from -24 to +24 dB. Two ValueChanged handlers are attached: this
            // one updates the EQ and canvas, and the next updates the label.
            var knob = new KnobControl { Min = -24, Max = 24, Value = _eq.GetOut(), Default = 0, Accent = Brushes.White };
            knob.ValueChanged += (s, v) => { _eq.SetOut((float)v); _canvas.InvalidateVisual(); };
            var outStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            outStack.Children.Add(knob);
            var outText = new TextBlock { Text = $"{_eq.GetOut():F1} dB", Foreground = Brushes.White, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,4,0,0) };
            knob.ValueChanged += (s, v) => outText.Text = $"{v:F1} dB";
            outStack.Children.Add(outText);
            ((Grid)outCard.Child).Children.Add(outStack);
            grid.Children.Add(outCard);

            Grid.SetRow(grid, 2);
            mainGrid.Children.Add(grid);

            // Routes a canvas drag into the EQ by band index. Dragging always sets the band's
            // enabled flag to true. The cut (index 4) takes no gain, and any other index is
            // ignored.
            NodeDragged += (index, freq, gain) => {
                if (index == 0) _eq.SetLow((float)freq, (float)gain, true);
                else if (index == 1) _eq.SetP1((float)freq, (float)gain, true);
                else if (index == 2) _eq.SetP2((float)freq, (float)gain, true);
                else if (index == 3) _eq.SetHi((float)freq, (float)gain, true);
                else if (index == 4) _eq.SetCut((float)freq, true);
            };
        }

        /// <summary>
        /// Builds one band card. The frequency knob runs from 0 to 1 and maps to the range as norm
        /// = log10(f/min) / log10(max/min). The getter returns the band's (frequency, gain,
        /// enabled) tuple.
        /// </summary>
        private void AddCard(UniformGrid parent, int index, string name, Color accent, Func<(float, float, bool)> getter, Action<float, float, bool> setter, float minFreq, float maxFreq)
        {
            var card = CreateCardBase(name, accent);
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            
            var (f, g, _) = getter();
            // Worked example for the low shelf at 200 Hz: log10(200/20) / log10(2000/20) = 1/2 =
            // 0.5.
            double norm = Math.Log10(f / minFreq) / Math.Log10(maxFreq / minFreq);
            // Default is set to the value read at build time.
            var knob = new KnobControl { Min = 0, Max = 1, Value = norm, Default = norm, Accent = new SolidColorBrush(accent) };
            var gainKnob = new KnobControl { Min = -24, Max = 24, Value = g, Default = g, Accent = new SolidColorBrush(accent), Margin = new Thickness(5) };

            // Frequencies above 1000 are shown in kHz with one decimal, for example 2500 as "2.5
            // kHz". 1000 itself and below are whole Hz.
            var freqText = new TextBlock { Text = f > 1000 ? $"{f / 1000:F1} kHz" : $"{f:F0} Hz", Foreground = Brushes.White, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
            var gainText = new TextBlock { Text = $"{g:F1} dB", Foreground = Brushes.LightGray, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center };

            knob.ValueChanged += (s, v) => {
                // Inverse of the mapping above: 20 * 100^0.5 = 200 Hz for the low shelf at the
                // knob's midpoint.
                double newFreq = minFreq * Math.Pow(maxFreq / minFreq, v);
                // Reads the current gain and enabled flag so that only the frequency changes when
                // it is written back.
                var (_, curG, curOn) = getter();
                setter((float)newFreq, curG, curOn);
                freqText.Text = newFreq > 1000 ? $"{newFreq / 1000:F1} kHz" : $"{newFreq:F0} Hz";
                _canvas.InvalidateVisual();
            };

            gainKnob.ValueChanged += (s, v) => {
                // Keeps the current frequency and enabled flag, and changes only the gain.
                var (curF, _, curOn) = getter();
                setter(curF, (float)v, curOn);
                gainText.Text = $"{v:F1} dB";
                _canvas.InvalidateVisual();
            };

            // Each card's handler runs for every drag and returns unless the index matches its own
            // band. Knob values are clamped to the knob ranges, but the labels show the unclamped
            // dragged values.
            NodeDragged += (idx, f, g) => {
                if (idx != index) return;
                double newNorm = Math.Log10(f / minFreq) / Math.Log10(maxFreq / minFreq);
                knob.Value = Math.Clamp(newNorm, 0, 1);
                gainKnob.Value = Math.Clamp(g, -24, 24);
                freqText.Text = f > 1000f ? $"{f / 1000f:F1} kHz" : $"{f:F0} Hz";
                gainText.Text = $"{g:F1} dB";
            };

            // Freq knob
            stack.Children.Add(knob);
            stack.Children.Add(freqText);

            stack.Children.Add(gainKnob);
            stack.Children.Add(gainText);

            ((Grid)card.Child).Children.Add(stack);
            parent.Children.Add(card);
        }

        /// <summary>
        /// The high-cut knob spans a fixed 1 kHz to 20 kHz on a log scale: norm = log10(f/1000) /
        /// log10(20). For example, 1000 gives 0, 20000 gives 1, and about 4472 gives 0.5.
        /// </summary>
        private void AddCutCard(UniformGrid parent, int index)
        {
            var card = CreateCardBase("High Cut", Color.FromRgb(255, 215, 0));
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            
            var (f, _) = _eq.GetCut();
            double norm = Math.Log10(f / 1000.0) / Math.Log10(20);
            var knob = new KnobControl { Min = 0, Max = 1, Value = norm, Default = norm, Accent = new SolidColorBrush(Color.FromRgb(255, 215, 0)) };
            // The starting label is always in kHz, whereas knob and drag updates fall back to Hz
            // at 1000 and below.
            var text = new TextBlock { Text = $"{_eq.GetCut().f / 1000f:F1} kHz", Foreground = Brushes.White, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };

            knob.ValueChanged += (s, v) => {
                // Inverse mapping: v = 0.5 gives 1000 * sqrt(20), about 4472 Hz.
                double newFreq = 1000 * Math.Pow(20, v);
                // Keeps the cut's enabled flag and changes only the frequency.
                var (_, curOn) = _eq.GetCut();
                _eq.SetCut((float)newFreq, curOn);
                text.Text = newFreq > 1000 ? $"{newFreq / 1000:F1} kHz" : $"{newFreq:F0} Hz";
                _canvas.InvalidateVisual();
            };

            // The gain argument is ignored here, because the cut has no gain knob.
            NodeDragged += (idx, f, g) => {
                if (idx != index) return;
                double newNorm = Math.Log10(f / 1000.0) / Math.Log10(20);
                knob.Value = Math.Clamp(newNorm, 0, 1);
                text.Text = f > 1000f ? $"{f / 1000f:F1} kHz" : $"{f:F0} Hz";
            };

            stack.Children.Add(knob);
            stack.Children.Add(text);

            ((Grid)card.Child).Children.Add(stack);
            parent.Children.Add(card);
        }

        /// <summary>
        /// Returns a styled Border whose Child is a two-row Grid, with the accent dot and name in
        /// row 0. Callers cast Child to Grid to add their content, so the child must stay a Grid.
        /// </summary>
        private Border CreateCardBase(string name, Color accent)
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(17, 26, 45)),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(5),
                Padding = new Thickness(10),
                BorderBrush = new SolidColorBrush(Color.FromRgb(30, 43, 68)),
                BorderThickness = new Thickness(1)
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var headerStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            headerStack.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(accent), Margin = new Thickness(0, 0, 6, 0) });
            headerStack.Children.Add(new TextBlock { Text = name, Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.Bold });
            Grid.SetRow(headerStack, 0);
            grid.Children.Add(headerStack);

            border.Child = grid;
            return border;
        }
    }
}
