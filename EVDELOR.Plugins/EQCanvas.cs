/*
 * Draws an equalizer display on a WPF element and turns mouse drags on its band nodes into editor
 * calls. Each render pulls 1024 post-EQ samples from _eq, windows them, runs an in-place FFT and
 * smooths the 512 magnitudes into a filled spectrum. It then draws the EQ response curve and up to
 * five node markers on a log-frequency, ±12 dB grid. The same FreqToX/DBToY mapping places nodes
 * for drawing and hit testing, and XToFreq/YToDB invert it, so the point under the cursor maps
 * back to the frequency and gain passed to the editor. _dragNode is the shared state: set on
 * press, read while moving and while drawing, cleared on release or leave.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using EVDELOR;

namespace EVDELOR.Plugins
{
    internal class EQCanvas : FrameworkElement
    {
        private EvdelorEQ _eq;
        private EQEditor _editor;
        private Point _lastMousePos;
        /// <summary>
        /// Sample window filled by ReadAnalyzer each frame; its length must be a power of two for
        /// ComputeFFT, and _fftMag holds half as many bins.
        /// </summary>
        private float[] _fftBuffer = new float[1024];
        private double[] _fftMag = new double[512];
        /// <summary>
        /// Display spectrum kept across frames so peaks fall back gradually instead of jumping with
        /// each frame.
        /// </summary>
        private double[] _smoothSpec = new double[512];
        /// <summary>
        /// Index of the node being dragged (0 low, 1 and 2 peaks, 3 high, 4 cut) or -1 for none;
        /// the same indices go to TriggerNodeDragged and choose the enlarged marker in OnRender.
        /// </summary>
        private int _dragNode = -1;

        public EQCanvas(EvdelorEQ eq, EQEditor editor)
        {
            _eq = eq;
            _editor = editor;
            ClipToBounds = true;
            MouseLeftButtonDown += OnMouseDown;
            MouseMove += OnMouseMove;
            MouseLeftButtonUp += OnMouseUp;
            MouseLeave += (s, e) => { _dragNode = -1; };
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(this);
            // Only a press on a node starts a drag; capturing the mouse keeps move events routed
            // here, and marking the event handled stops it going further.
            _dragNode = HitTestNodes(pos);
            if (_dragNode != -1)
            {
                CaptureMouse();
                _lastMousePos = pos;
                e.Handled = true;
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // The button check stops edits if the release was not seen by this element.
            if (_dragNode == -1 || e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(this);
            double freq = XToFreq(pos.X, ActualWidth);
            double db = YToDB(pos.Y, ActualHeight);
            // The canvas does not change the EQ itself: the editor gets the new frequency and
            // gain, and the redraw shows whatever the EQ then reports.
            _editor.TriggerNodeDragged(_dragNode, freq, db);
            InvalidateVisual();
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragNode != -1)
            {
                ReleaseMouseCapture();
                _dragNode = -1;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns the first enabled node within 15 px of the cursor, checked in index order, so
        /// where nodes overlap the lower index wins; -1 if none is close enough.
        /// </summary>
        private int HitTestNodes(Point mousePos)
        {
            double w = ActualWidth, h = ActualHeight;
            var nodes = new[] {
                (0, GetNodePos(_eq.GetLow(), w, h)),
                (1, GetNodePos(_eq.GetP1(), w, h)),
                (2, GetNodePos(_eq.GetP2(), w, h)),
                (3, GetNodePos(_eq.GetHi(), w, h)),
                (4, GetNodePos(_eq.GetCut(), w, h))
            };

            foreach (var n in nodes)
            {
                if (n.Item2 == null) continue;
                double dx = mousePos.X - n.Item2.Value.X;
                double dy = mousePos.Y - n.Item2.Value.Y;
                if (dx * dx + dy * dy < 225) // 15px radius
                    return n.Item1;
            }
            return -1;
        }

        private Point? GetNodePos((float f, float db, bool en) band, double w, double h)
        {
            if (!band.en) return null;
            return new Point(FreqToX(band.f, w), DBToY(band.db, h));
        }
        /// <summary>
        /// Cut nodes carry no gain, so their height is the EQ response evaluated at their own
        /// frequency, which puts the marker on the drawn curve.
        /// </summary>
        private Point? GetNodePos((float f, bool en) band, double w, double h)
        {
            if (!band.en) return null;
            double db = _eq.ComputeResponse(1, band.f, band.f)[0];
            return new Point(FreqToX(band.f, w), DBToY(db, h));
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth;
            double h = ActualHeight;
            // Before layout the size is zero, and nothing is drawn.
            if (w <= 0 || h <= 0) return;

            // Background
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x08, 0x0C, 0x14)), null, new Rect(0, 0, w, h));

            // Grid lines
            var gridPen = new Pen(new SolidColorBrush(Color.FromRgb(0x16, 0x21, 0x32)), 1);
            var midPen = new Pen(new SolidColorBrush(Color.FromRgb(0x23, 0x32, 0x4B)), 1);
            
            double[] freqs = {20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000};
            foreach (var f in freqs)
            {
                double x = FreqToX(f, w);
                dc.DrawLine(f == 1000 ? midPen : gridPen, new Point(x, 0), new Point(x, h));
            }

            for (double db = -12; db <= 12; db += 6)
            {
                double y = DBToY(db, h);
                dc.DrawLine(db == 0 ? midPen : gridPen, new Point(0, y), new Point(w, y));
            }

            // FFT Spectrum analyzer (post-EQ)
            _eq.ReadAnalyzer(_fftBuffer);
            // Hann window: weights run from 0 at both ends to 1 in the middle, reducing leakage
            // between bins before the FFT.
            for (int i = 0; i < _fftBuffer.Length; i++) _fftBuffer[i] *= (float)(0.5 * (1 - Math.Cos(2 * Math.PI * i / (_fftBuffer.Length - 1))));
            ComputeFFT(_fftBuffer, _fftMag);

            for (int i = 0; i < _fftMag.Length; i++)
            {
                double val = _fftMag[i];
                // Peak hold with decay: a higher value is taken at once, while a lower one moves
                // the display only 15% of the way per frame.
                if (val > _smoothSpec[i]) _smoothSpec[i] = val;
                else _smoothSpec[i] = _smoothSpec[i] * 0.85 + val * 0.15;
            }

            var fftGeom = new StreamGeometry();
            using (StreamGeometryContext ctx = fftGeom.Open())
            {
                // The figure starts and ends on the bottom edge and is closed, so the fill covers
                // the area under the spectrum.
                ctx.BeginFigure(new Point(0, h), true, true);
                for (int i = 0; i < _smoothSpec.Length; i++)
                {
                    // Bin i is placed at 20 + i·(20000/512) Hz, so i=0 sits at 20 Hz and i=511
                    // near 19982 Hz; the break stops any point past 20 kHz.
                    double freq = 20 + i * (20000.0 / _smoothSpec.Length);
                    if (freq > 20000) break;
                    double x = FreqToX(freq, w);
                    double db = 20 * Math.Log10(Math.Max(_smoothSpec[i], 1e-6));
                    // The 1e-6 floor avoids the log of zero. Levels are clamped to -48..+12 dB and
                    // shifted into 12..72, so +12 dB touches the top and -48 dB sits at 5/6 of the
                    // height.
                    db = Math.Max(-48, Math.Min(12, db)) + 60; // offset for log display
                    double y = h - (db / 72.0) * h;
                    y = Math.Max(0, Math.Min(h, y));
                    ctx.LineTo(new Point(x, y), true, false);
                }
                ctx.LineTo(new Point(w, h), true, false);
            }
            var fftFill = new LinearGradientBrush(Color.FromArgb(60, 0, 150, 200), Color.FromArgb(5, 0, 150, 200), 90);
            dc.DrawGeometry(fftFill, null, fftGeom);

            // EQ curve
            int points = 256;
            var curve = _eq.ComputeResponse(points, 20, 20000);
            var eqGeom = new StreamGeometry();
            using (StreamGeometryContext ctx = eqGeom.Open())
            {
                ctx.BeginFigure(new Point(0, DBToY(curve[0], h)), false, false);
                for (int i = 1; i < curve.Length; i++)
                {
                    // Point i is placed at 20·1000^(i/255) Hz, so i=0 is 20 Hz and i=255 is 20
                    // kHz, evenly spread in log frequency.
                    double freq = 20 * Math.Pow(1000, (double)i / (curve.Length - 1));
                    ctx.LineTo(new Point(FreqToX(freq, w), DBToY(curve[i], h)), true, false);
                }
            }
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)), 2), eqGeom);

            // Nodes
            DrawNode(dc, _eq.GetLow(), Color.FromRgb(0x00, 0xE5, 0xFF), w, h, 0); // Cyan
            DrawNode(dc, _eq.GetP1(), Color.FromRgb(0x3B, 0x82, 0xF6), w, h, 1); // Blue
            DrawNode(dc, _eq.GetP2(), Color.FromRgb(0xA8, 0x55, 0xF7), w, h, 2); // Purple
            DrawNode(dc, _eq.GetHi(), Color.FromRgb(0x10, 0xB9, 0x81), w, h, 3); // Emerald
            
            var cut = _eq.GetCut();
            // The cut node is drawn here rather than through DrawNode because its tuple has no
            // gain value.
            if (cut.on)
            {
                var pos = GetNodePos(cut, w, h);
                if (pos != null)
                {
                    dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00)), 
                        new Pen(Brushes.White, _dragNode == 4 ? 2 : 1), pos.Value, _dragNode == 4 ? 7 : 5, _dragNode == 4 ? 7 : 5);
                }
            }
        }

        /// <summary>
        /// Draws a dark-filled ring with a coloured centre; the dragged node gets a larger radius
        /// and a thicker ring.
        /// </summary>
        private void DrawNode(DrawingContext dc, (float f, float db, bool en) band, Color color, double w, double h, int index)
        {
            if (!band.en) return;
            var pos = GetNodePos(band, w, h);
            if (pos == null) return;
            bool isDragged = _dragNode == index;
            double r = isDragged ? 7 : 5;
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0x08, 0x0C, 0x14)), new Pen(new SolidColorBrush(color), isDragged ? 3 : 2), pos.Value, r, r);
            dc.DrawEllipse(new SolidColorBrush(color), null, pos.Value, isDragged ? 4 : 3, isDragged ? 4 : 3);
        }

        /// <summary>
        /// Log mapping of 20 Hz..20 kHz onto 0..w; 1 kHz lands at about 0.566·w, and anything below
        /// 20 Hz is pinned to the left edge.
        /// </summary>
        private double FreqToX(double f, double w)
        {
            double minL = Math.Log10(20), maxL = Math.Log10(20000);
            return (Math.Log10(Math.Max(20, f)) - minL) / (maxL - minL) * w;
        }

        /// <summary>
        /// +12 dB maps to the top, 0 dB to the middle and -12 dB to the bottom; values beyond that
        /// fall outside and are cut off by ClipToBounds.
        /// </summary>
        private double DBToY(double db, double h)
        {
            return h / 2 - (db / 24.0) * h; // +/- 12dB
        }

        /// <summary>
        /// Inverse of FreqToX over the same three decades, clamped to the canvas: x = w/2 gives
        /// 20·√1000 ≈ 632 Hz.
        /// </summary>
        private double XToFreq(double x, double w)
        {
            double val = Math.Clamp(x / w, 0, 1);
            return 20 * Math.Pow(1000, val);
        }

        /// <summary>
        /// Inverse of DBToY, clamped so dragging past an edge stops at ±12 dB.
        /// </summary>
        private double YToDB(double y, double h)
        {
            double val = Math.Clamp(y / h, 0, 1);
            return (0.5 - val) * 24.0; // +/- 12dB
        }

        /// <summary>
        /// Iterative radix-2 Cooley–Tukey transform done in place, with im holding the imaginary
        /// parts; n must be a power of two. It overwrites the caller's samples and writes
        /// unnormalized magnitudes for the first n/2 bins, the upper half mirroring them for real
        /// input.
        /// </summary>
        private static void ComputeFFT(float[] data, double[] mag)
        {
            int n = data.Length;
            // The input is real, so the imaginary parts start at zero and need no reordering.
            var im = new float[n];
            // Bit-reversal
            int j = 0;
            // j is kept as the bit-reversed value of i by adding one from the top bit down;
            // swapping only when i < j swaps each pair once.
            for (int i = 1; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; j ^= bit, bit >>= 1) ;
                j ^= bit;
                if (i < j)
                {
                    float tmp = data[i];
                    data[i] = data[j];
                    data[j] = tmp;
                }
            }
            // Stages with butterfly spans 2, 4, … n; the twiddle (cr, ci) starts at 1 and is
            // rotated by e^(-2πi/len) each step instead of calling Cos and Sin for every
            // butterfly.
            for (int len = 2; len <= n; len <<= 1)
            {
                double ang = -2 * Math.PI / len;
                float wr = (float)Math.Cos(ang), wi = (float)Math.Sin(ang);
                for (int i = 0; i < n; i += len)
                {
                    float cr = 1, ci = 0;
                    for (int jj = 0; jj < len / 2; jj++)
                    {
                        int u = i + jj, v = i + jj + len / 2;
                        float tr = data[v] * cr - im[v] * ci;
                        float ti = data[v] * ci + im[v] * cr;
                        data[v] = data[u] - tr;
                        im[v] = im[u] - ti;
                        data[u] = data[u] + tr;
                        im[u] = im[u] + ti;
                        float oldCr = cr;
                        cr = oldCr * wr - ci * wi;
                        ci = oldCr * wi + ci * wr;
                    }
                }
            }
            // Magnitude
            for (int i = 0; i < mag.Length && i < n / 2; i++)
                mag[i] = Math.Sqrt(data[i] * data[i] + im[i] * im[i]);
        }
    }
}
