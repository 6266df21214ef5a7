/*
 * Round rotary knob drawn over a 270° arc and edited by vertical drag, by mouse wheel, or by a
 * double click that restores Default. Drag and wheel edits clamp Value to Min..Max; edits raise
 * ValueChanged with the new value and redraw. Min, Max and Default are plain properties that
 * callers set, with a 0..1 range by default.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVDELOR.Plugins
{
    internal class KnobControl : FrameworkElement
    {
        public double Value { get; set; }
        public double Min { get; set; }
        public double Max { get; set; } = 1;
        public double Default { get; set; }
        public Brush Accent { get; set; } = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF));

        public event EventHandler<double>? ValueChanged;

        private Point _dragStart;
        private double _dragStartValue;
        private bool _dragging;

        public KnobControl()
        {
            Width = 62; Height = 62;
            Cursor = Cursors.Hand;

            MouseLeftButtonDown += (s, e) =>
            {
                // A double click resets to Default and skips starting a drag; Default is assigned
                // without clamping.
                if (e.ClickCount == 2)
                {
                    Value = Default;
                    ValueChanged?.Invoke(this, Value);
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
                _dragStart = e.GetPosition(this);
                // The drag is measured from the press point and starting value rather than step by
                // step, so the knob follows the cursor without drift.
                _dragStartValue = Value;
                _dragging = true;
                CaptureMouse();
                e.Handled = true;
            };

            MouseMove += (s, e) =>
            {
                if (!_dragging) return;
                var p = e.GetPosition(this);
                // Upward motion raises the value, and 300 px spans the full range: with a 0..1
                // range, a 60 px drag upward adds 0.2.
                double dy = (_dragStart.Y - p.Y) / 300.0 * (Max - Min);
                double nv = Math.Clamp(_dragStartValue + dy, Min, Max);
                // Changes under 1e-6, including those held at a limit by the clamp, raise no
                // event.
                if (Math.Abs(nv - Value) > 1e-6)
                {
                    Value = nv;
                    ValueChanged?.Invoke(this, Value);
                    InvalidateVisual();
                }
            };

            MouseLeftButtonUp += (s, e) =>
            {
                if (_dragging) { _dragging = false; ReleaseMouseCapture(); }
            };

            // A capture taken away mid-drag (another window, a dialog) ends the drag as a release
            // would.
            LostMouseCapture += (s, e) => _dragging = false;

            MouseWheel += (s, e) =>
            {
                // Each wheel event moves 1% of the range in the direction of the delta, however
                // large the delta is.
                double step = (Max - Min) / 100.0;
                Value = Math.Clamp(Value + Math.Sign(e.Delta) * step, Min, Max);
                ValueChanged?.Invoke(this, Value);
                InvalidateVisual();
            };
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The 6 px margin leaves room for the ring's stroke.
            double r = Math.Min(ActualWidth, ActualHeight) / 2 - 6;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);

            // Background circle
            dc.DrawEllipse(
                new SolidColorBrush(Color.FromRgb(0x14, 0x1A, 0x24)),
                new Pen(new SolidColorBrush(Color.FromRgb(0x23, 0x2D, 0x3C)), 1),
                center, r, r);

            // Track arc (dim)
            double frac = (Value - Min) / Math.Max(Max - Min, 1e-9);
            // Angles are degrees clockwise from +x because screen y points down: -225° is lower
            // left, 45° lower right, and frac 0.5 gives -90°, straight up.
            double a0 = -225, a1 = 45;
            double ang = a0 + frac * (a1 - a0);

            DrawArc(dc, center, r - 3, a0, a1, new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x2A, 0x3C)), 2));
            // Value arc
            DrawArc(dc, center, r - 3, a0, ang, new Pen(Accent, 2));

            // Pointer
            double rad = ang * Math.PI / 180.0;
            dc.DrawLine(new Pen(Brushes.White, 1.5), center,
                new Point(center.X + Math.Cos(rad) * (r - 12), center.Y + Math.Sin(rad) * (r - 12)));
        }

        /// <summary>
        /// Draws a clockwise arc from a0 to a1 degrees; the large-arc flag is set once the sweep
        /// passes 180°, which is always true for the full track and true for the value arc once
        /// frac exceeds 2/3.
        /// </summary>
        private static void DrawArc(DrawingContext dc, Point c, double r, double a0, double a1, Pen pen)
        {
            double r0 = a0 * Math.PI / 180.0;
            double r1 = a1 * Math.PI / 180.0;
            var p0 = new Point(c.X + Math.Cos(r0) * r, c.Y + Math.Sin(r0) * r);
            var p1 = new Point(c.X + Math.Cos(r1) * r, c.Y + Math.Sin(r1) * r);
            var fig = new PathFigure { StartPoint = p0 };
            fig.Segments.Add(new ArcSegment(p1, new Size(r, r), 0,
                Math.Abs(a1 - a0) > 180, SweepDirection.Clockwise, true));
            var geo = new PathGeometry();
            geo.Figures.Add(fig);
            dc.DrawGeometry(null, pen, geo);
        }
    }
}
