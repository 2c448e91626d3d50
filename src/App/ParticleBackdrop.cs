/*
 * Paints a gradient backdrop and, while motion is on, a field of drifting dots that are joined by
 * faint lines when they are close. Positions are stored as 0–1 fractions and scaled to the current
 * size at render time, so a resize keeps the layout. A 33 ms timer moves the points and marks the
 * cached frame dirty. Painting goes through EnsureFrame, which re-renders into an off-screen
 * bitmap only when the frame is dirty or the size changed, then copies it out. DrawFrame lets
 * other code draw the same cached frame shifted by an offset.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Fonts;

namespace App
{
    internal sealed class ParticleBackdrop : Panel
    {
        /// <summary>
        /// Turning motion off leaves only the gradient in the frame and makes each tick return
        /// early; the timer itself keeps running.
        /// </summary>
        internal bool Motion
        {
            get
            {
                return _motion;
            }
            set
            {
                if (_motion != value)
                {
                    _motion = value;
                    _dirty = true;
                    Invalidate(true);
                }
            }
        }
        internal int PointCount
        {
            get
            {
                return _pointCount;
            }
            set
            {
                // Clamped to 1..100 because the position and velocity arrays hold exactly 100
                // entries, and both RenderScene and the tick loop index them up to PointCount.
                _pointCount = Math.Max(1, Math.Min(100, value));
                _dirty = true;
                Invalidate(true);
            }
        }
        internal int MotionSpeed
        {
            get
            {
                return _motionSpeed;
            }
            set
            {
                // Clamped to 1..100. It does not dirty the frame, because it only changes the step
                // size of later ticks.
                _motionSpeed = Math.Max(1, Math.Min(100, value));
            }
        }
        internal float MotionMultiplier
        {
            get
            {
                // Maps speed linearly onto 1..10: speed 1 gives 1, speed 100 gives 10, and speed
                // 50 gives 1 + 9*49/99 ≈ 5.45.
                return 1f + 9f * (MotionSpeed - 1) / 99f;
            }
        }
        private readonly Timer _timer = new Timer
        {
            Interval = 33
        };
        private readonly PointF[] _points = new PointF[100];
        private readonly PointF[] _velocities = new PointF[100];
        /// <summary>
        /// Fixed seed, so the initial dot layout and velocities are identical on every run.
        /// </summary>
        private readonly Random _random = new Random(41);
        /// <summary>
        /// Measures real time between ticks, so movement follows elapsed time even when ticks
        /// arrive late.
        /// </summary>
        private readonly Stopwatch _motionClock = Stopwatch.StartNew();
        private Bitmap _frame;
        private bool _dirty = true;
        private bool _motion = true;
        private int _pointCount = 60;
        private int _motionSpeed = 1;
        internal ParticleBackdrop()
        {
            BackColor = Theme.Background;
            DoubleBuffered = true;
            this.ResizeRedraw = true;
            Theme.AccentChanged += OnAccentChanged;
            for (int i = 0; i < _points.Length; i++)
            {
                // All 100 slots are seeded regardless of PointCount, so raising PointCount later
                // shows dots that already have positions.
                this._points[i] = new PointF((float)_random.NextDouble(), (float)_random.NextDouble());
                // Each velocity component lies within ±0.000325 of the control's size per nominal
                // tick, before the speed multiplier is applied.
                this._velocities[i] = new PointF((float)(_random.NextDouble() - 0.5) * 0.00065f, (float)(_random.NextDouble() - 0.5) * 0.00065f);
            }
            this._timer.Tick += OnTimerTick;
            this._timer.Start();
        }
        private void OnAccentChanged()
        {
            _dirty = true;
            Invalidate(true);
        }
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            _dirty = true;
            Invalidate(true);
        }
        private void EnsureFrame()
        {
            int width = Math.Max(1, Width);
            int height = Math.Max(1, Height);
            // The bitmap is recreated on any size change, and the old one is disposed first. A new
            // bitmap always forces a render.
            if (this._frame == null || this._frame.Width != width || this._frame.Height != height)
            {
                this._frame?.Dispose();
                this._frame = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                this._dirty = true;
            }
            if (!this._dirty)
            {
                return;
            }
            using (Graphics graphics = Graphics.FromImage(this._frame))
            {
                RenderScene(graphics, new Rectangle(0, 0, width, height));
            }
            this._dirty = false;
        }
        protected override void WndProc(ref Message message)
        {
            // For message 132, when the parent is a resizable BaseForm in the normal window state
            // and the pointer is within 6 px of the form's client edge, the result is set to -1
            // and the base handler is skipped. Everywhere else the message goes to the base
            // handler.
            if (message.Msg == 132 && Parent is BaseForm form && form.Resizable && form.WindowState == FormWindowState.Normal)
            {
                long lParam = message.LParam.ToInt64();
                // LParam packs screen X in the low 16 bits and Y in the high 16 bits. Each is cast
                // to short, so positions left of or above the primary screen come out negative.
                Point point = form.PointToClient(new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF)));
                if (point.X < 6 || point.Y < 6 || point.X >= form.ClientSize.Width - 6 || point.Y >= form.ClientSize.Height - 6)
                {
                    message.Result = (IntPtr)(-1);
                    return;
                }
            }
            base.WndProc(ref message);
        }
        /// <summary>
        /// The offset is subtracted, so a caller passing a point in this panel's coordinates draws
        /// the part of the frame that lies at that point onto its own origin.
        /// </summary>
        internal void DrawFrame(Graphics graphics, Point offset)
        {
            EnsureFrame();
            graphics.DrawImageUnscaled(this._frame, -offset.X, -offset.Y);
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            EnsureFrame();
            e.Graphics.DrawImageUnscaled(this._frame, 0, 0);
            base.OnPaint(e);
        }
        private void RenderScene(Graphics graphics, Rectangle rectangle)
        {
            graphics.SmoothingMode = SmoothingMode.None;
            // The gradient runs at 25° from the background blended 6.5% toward the accent into the
            // plain background.
            using (LinearGradientBrush brush = new LinearGradientBrush(rectangle, Theme.BlendColors(Theme.Background, Theme.Accent, 0.065f), Theme.Background, 25f))
            {
                graphics.FillRectangle(brush, rectangle);
            }
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (!Motion)
            {
                return;
            }
            // The inner loop starts after i, so each pair is checked once:
            // PointCount*(PointCount-1)/2 distance checks, which is 1770 for the default 60.
            for (int i = 0; i < PointCount; i++)
            {
                PointF point = new PointF(this._points[i].X * Width, this._points[i].Y * Height);
                for (int j = i + 1; j < PointCount; j++)
                {
                    PointF other = new PointF(this._points[j].X * Width, this._points[j].Y * Height);
                    double distance = Math.Sqrt((point.X - other.X) * (point.X - other.X) + (point.Y - other.Y) * (point.Y - other.Y));
                    if (distance < 155.0)
                    {
                        // Line alpha falls linearly with distance: 29 at 0 px, 14 at 77.5 px, and
                        // no line at all for pairs 155 px or more apart.
                        using (Pen pen = new Pen(Color.FromArgb((int)(29.0 * (1.0 - distance / 155.0)), Theme.Accent)))
                        {
                            graphics.DrawLine(pen, point, other);
                        }
                    }
                }
                using (SolidBrush dotBrush = new SolidBrush(Color.FromArgb(74, Theme.Accent)))
                {
                    // The dot's top-left corner sits on the point, so each 2.5 px dot lies
                    // slightly right of and below its line ends.
                    graphics.FillEllipse(dotBrush, point.X, point.Y, 2.5f, 2.5f);
                }
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Theme.AccentChanged is static, so it is unsubscribed here to stop the event from
                // keeping a disposed panel reachable.
                Theme.AccentChanged -= OnAccentChanged;
                this._timer.Dispose();
                this._frame?.Dispose();
            }
            base.Dispose(disposing);
        }
        private void OnTimerTick(object sender, EventArgs e)
        {
            // step is the elapsed time in units of the 33 ms interval, capped at 100 ms. An
            // on-time tick gives about 1, a 66 ms gap gives 2, and any gap over 100 ms gives about
            // 3.03.
            float step = (float)Math.Min(100.0, _motionClock.Elapsed.TotalMilliseconds) / 33f;
            _motionClock.Restart();
            // The clock was restarted just before this check, so time spent hidden, minimized or
            // with motion off does not turn into a jump when movement resumes.
            if (!Motion || !Visible || FindForm()?.WindowState == FormWindowState.Minimized)
            {
                return;
            }
            for (int i = 0; i < PointCount; i++)
            {
                PointF point = this._points[i];
                PointF velocity = this._velocities[i];
                point.X += velocity.X * MotionMultiplier * step;
                point.Y += velocity.Y * MotionMultiplier * step;
                // Only the velocity flips; the point is not pulled back, so it can sit slightly
                // past 0 or 1 until the reversed velocity carries it back inside.
                if (point.X < 0f || point.X > 1f)
                {
                    velocity.X *= -1f;
                }
                if (point.Y < 0f || point.Y > 1f)
                {
                    velocity.Y *= -1f;
                }
                this._points[i] = point;
                this._velocities[i] = velocity;
            }
            _dirty = true;
            Invalidate(true);
        }
    }
}
