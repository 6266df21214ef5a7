/*
 * Draws an EQ editor on a 480 by 220 canvas, with a logarithmic axis from 20 Hz to 20 kHz and a
 * vertical range of -18 to +18 dB. A 33 ms DispatcherTimer, about 30 ticks a second, redraws three
 * things: the response curve from EvdelorEQ.GetResponse, the spectrum from its FftMagnitudes, and
 * four node positions read from the PluginState dictionary. Dragging a node writes its frequency
 * and gain into both that dictionary and the plugin parameters, then calls UpdateFilters so the
 * audio and the curve follow. Node tags 0 to 3 map to the Low, P1, P2 and High key pairs, which
 * CreateEditor seeds before this control is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;

namespace EVDELOR
{
    public class EvdelorEQEditor : UserControl
    {
        private EvdelorEQ _eq;
        private EVDELOR.PluginState _state;
        private Canvas _canvas;
        private Polyline _spectrumLine;
        private Polyline _eqCurve;
        private DispatcherTimer _timer;
        
        // Nodes
        private Ellipse _activeNode;
        private List<Ellipse> _nodes = new List<Ellipse>();
        /// <summary>
        /// -1 means no drag is in progress, and the switch in Node_MouseMove then finds no keys.
        /// </summary>
        private int _activeNodeIndex = -1;

        // Display Params
        private double _width = 480;
        private double _height = 220;
        private double _minFreq = 20.0;
        private double _maxFreq = 20000.0;
        private double _minDb = -18.0;
        private double _maxDb = 18.0;
        /// <summary>
        /// Used only to turn FFT bin numbers into frequencies, and it stays at 44100 unless a
        /// caller sets it.
        /// </summary>
        private int _sampleRate = 44100;
        public int SampleRate { get => _sampleRate; set => _sampleRate = value; }

        public EvdelorEQEditor(EvdelorEQ eq, EVDELOR.PluginState state)
        {
            _eq = eq;
            _state = state;
            // ClipToBounds hides any drawing that falls past the canvas edges.
            Content = new Grid { Background = new SolidColorBrush(Color.FromRgb(18, 18, 24)), ClipToBounds = true };
            var grid = (Grid)Content;

            _canvas = new Canvas { Width = _width, Height = _height };
            grid.Children.Add(_canvas);

            // Canvas children draw in insertion order, so the grid lies beneath the spectrum, the
            // curve and the nodes.
            DrawGrid();

            // The lines ignore hit testing so clicks pass through to the nodes.
            _spectrumLine = new Polyline { Stroke = new SolidColorBrush(Color.FromArgb(100, 168, 85, 247)), StrokeThickness = 1.5, IsHitTestVisible = false };
            _canvas.Children.Add(_spectrumLine);

            _eqCurve = new Polyline { Stroke = new SolidColorBrush(Color.FromRgb(168, 85, 247)), StrokeThickness = 2, IsHitTestVisible = false };
            _canvas.Children.Add(_eqCurve);

            // Create 4 Nodes
            CreateNode(0);
            CreateNode(1);
            CreateNode(2);
            CreateNode(3);

            // Timer
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(33);
            _timer.Tick += (s, e) => UpdateVisuals();
            _timer.Start();

            // Loaded draws at once instead of waiting for the first tick, and Unloaded stops the
            // timer so it stops reading the plugin.
            Loaded += (s, e) => UpdateVisuals();
            Unloaded += (s, e) => _timer.Stop();
        }

        private void DrawGrid()
        {
            // Horizontal lines
            for (int i = 0; i <= 4; i++)
            {
                double y = i * _height / 4;
                var l = new Line { X1 = 0, Y1 = y, X2 = _width, Y2 = y, Stroke = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), StrokeThickness = 1 };
                _canvas.Children.Add(l);
            }
            // Vertical lines
            for (int i = 0; i <= 4; i++)
            {
                double x = i * _width / 4;
                var l = new Line { X1 = x, Y1 = 0, X2 = x, Y2 = _height, Stroke = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), StrokeThickness = 1 };
                _canvas.Children.Add(l);
            }
        }

        private void CreateNode(int index)
        {
            // Tag holds the node index, which the mouse-down handler reads back.
            var node = new Ellipse { Width = 14, Height = 14, Fill = new SolidColorBrush(Color.FromRgb(255, 200, 0)), Stroke = Brushes.White, StrokeThickness = 2, Cursor = Cursors.Hand, Tag = index };
            node.MouseLeftButtonDown += Node_MouseLeftButtonDown;
            node.MouseMove += Node_MouseMove;
            node.MouseLeftButtonUp += Node_MouseLeftButtonUp;
            _nodes.Add(node);
            _canvas.Children.Add(node);
        }

        /// <summary>
        /// For example, 1000 Hz maps to (3 - 1.301) / 3 * 480, about 272 px.
        /// </summary>
        private double FreqToX(double freq)
        {
            // Logarithmic
            return (Math.Log10(freq) - Math.Log10(_minFreq)) / (Math.Log10(_maxFreq) - Math.Log10(_minFreq)) * _width;
        }

        private double XToFreq(double x)
        {
            // Inverse Log
            double logMin = Math.Log10(_minFreq);
            double logMax = Math.Log10(_maxFreq);
            double logVal = logMin + (x / _width * (logMax - logMin));
            return Math.Pow(10, logVal);
        }

        private double DbToY(double db)
        {
            // 0 dB lands at the vertical middle (110 px) and +18 dB at the top (0 px).
            return _height - ((db - _minDb) / (_maxDb - _minDb) * _height);
        }

        private double YToDb(double y)
        {
            return _minDb + ((_height - y) / _height * (_maxDb - _minDb));
        }

        private void UpdateVisuals()
        {
            if (_eq == null || _state == null) return;
            if (!_state.ParameterValues.ContainsKey("Low Freq")) return; // Safety

            // Draw Curve
            var points = new PointCollection();
            // A point every 2 px gives 240 GetResponse calls per redraw.
            for (double x = 0; x < _width; x += 2)
            {
                double f = XToFreq(x);
                double db = _eq.GetResponse((float)f);
                points.Add(new Point(x, DbToY(db)));
            }
            _eqCurve.Points = points;

            // Update Nodes
            UpdateNodePos(0, _state.ParameterValues["Low Freq"], _state.ParameterValues["Low Gain"]);
            UpdateNodePos(1, _state.ParameterValues["P1 Freq"], _state.ParameterValues["P1 Gain"]);
            UpdateNodePos(2, _state.ParameterValues["P2 Freq"], _state.ParameterValues["P2 Gain"]);
            UpdateNodePos(3, _state.ParameterValues["High Freq"], _state.ParameterValues["High Gain"]);

            // Draw FFT
            var specPoints = new PointCollection();
            int binCount = 1024;
            for (int i = 0; i < binCount; i++)
            {
                // Bin i lies at i / 1024 of half the sample rate; at 44100 Hz bin 1 is about 21.5
                // Hz, bin 0 is skipped for being below 20 Hz, and the loop stops at bin 929, about
                // 20005 Hz.
                double freq = (double)i / binCount * (_sampleRate / 2);
                if (freq < _minFreq) continue;
                if (freq > _maxFreq) break;

                double x = FreqToX(freq);

                // Magnitude in dB relative to digital full scale
                double mag = _eq.FftMagnitudes[i];
                // Silence reads as -120 dB, and the +30 shift and clamp put it on the bottom edge
                // at -18 dB.
                double db = 20.0 * Math.Log10(mag + 0.000001f);

                // +30 shift to bring the raw level into the view, then clamp
                double y = DbToY(Math.Clamp(db + 30, _minDb, _maxDb));

                specPoints.Add(new Point(x, y));
            }
            _spectrumLine.Points = specPoints;
        }

        private void UpdateNodePos(int index, double freq, double gain)
        {
            // Subtracting 7 centres the 14-pixel ellipse on the point.
            Canvas.SetLeft(_nodes[index], FreqToX(freq) - 7);
            Canvas.SetTop(_nodes[index], DbToY(gain) - 7);
        }

        private void Node_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _activeNode = (Ellipse)sender;
            _activeNodeIndex = (int)_activeNode.Tag;
            // Capture keeps move events arriving even when a fast drag leaves the ellipse.
            _activeNode.CaptureMouse();
            e.Handled = true;
        }

        private void Node_MouseMove(object sender, MouseEventArgs e)
        {
            if (_activeNode != null && e.LeftButton == MouseButtonState.Pressed)
            {
                var pos = e.GetPosition(_canvas);

                // Clamping follows the visible range, 20 Hz to 20 kHz and ±18 dB.
                float freq = (float)Math.Clamp(XToFreq(pos.X), _minFreq, _maxFreq);
                float gain = (float)Math.Clamp(YToDb(pos.Y), _minDb, _maxDb);

                string freqKey = "";
                string gainKey = "";

                switch (_activeNodeIndex)
                {
                    case 0: freqKey = "Low Freq"; gainKey = "Low Gain"; break;
                    case 1: freqKey = "P1 Freq"; gainKey = "P1 Gain"; break;
                    case 2: freqKey = "P2 Freq"; gainKey = "P2 Gain"; break;
                    case 3: freqKey = "High Freq"; gainKey = "High Gain"; break;
                }

                // No keys are found when the index is outside 0 to 3, so nothing is written.
                if (!string.IsNullOrEmpty(freqKey))
                {
                    _state.ParameterValues[freqKey] = freq;
                    _state.ParameterValues[gainKey] = gain;

                     // Update plugin parameters
                    var fParam = _eq.Parameters.FirstOrDefault(x => x.Name == freqKey);
                    if (fParam != null) fParam.Value = freq;
                    var gParam = _eq.Parameters.FirstOrDefault(x => x.Name == gainKey);
                    if (gParam != null) gParam.Value = gain;

                    // This recomputes the coefficients for every channel, and the next timer tick
                    // redraws the curve from them.
                    _eq.UpdateFilters();
                }
                e.Handled = true;
            }
        }

        private void Node_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing capture and clearing the index ends the drag, so later moves are ignored.
            if (_activeNode != null) _activeNode.ReleaseMouseCapture();
            _activeNode = null;
            _activeNodeIndex = -1;
             e.Handled = true;
        }
    }
}
