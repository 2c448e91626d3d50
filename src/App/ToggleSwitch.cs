/*
 * An owner-drawn on/off switch built on CheckBox. _position runs from 0 (off) to 1 (on) and drives
 * both the track colour and the knob's x position. Changing Checked before the handle exists jumps
 * straight to the end value. After that, a 15 ms timer eases _position from its current value to
 * the target over 180 ms.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Fonts;

namespace App
{
    internal class ToggleSwitch : CheckBox
    {
        private float _position;
        private float _from;
        private float _target;
        private readonly Timer _animation = new Timer
        {
            Interval = 15
        };
        private readonly Stopwatch _clock = new Stopwatch();
        internal ToggleSwitch()
        {
            this.Size = new Size(46, 28);
            this.Cursor = Cursors.Hand;
            this.AutoSize = false;
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.Opaque, true);
            this.BackColor = Theme.Background;
            this._animation.Tick += OnAnimationTick;
        }
        protected override void OnCheckedChanged(EventArgs e)
        {
            if (!IsHandleCreated)
            {
                // Before the handle exists there is nothing to animate, so the position and the
                // target both snap.
                this._position = (this._target = (Checked ? 1f : 0f));
            }
            else
            {
                // Starting from the current position rather than 0 or 1 means a toggle during a
                // running animation reverses from wherever the knob is.
                this._from = this._position;
                this._target = (Checked ? 1f : 0f);
                this._clock.Restart();
                this._animation.Start();
            }
            base.OnCheckedChanged(e);
            Invalidate();
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            TintPainter.PaintWithTints(this, e.Graphics);
            Color color = Theme.BlendColors(Theme.Text, Theme.Accent, this._position);
            // Track alpha grows from 35 when off to 115 when on, and its colour blends from text
            // to accent by the same fraction.
            Theme.PaintTint(e.Graphics, new Rectangle(0, 3, 46, 24), Color.FromArgb((int)(35f + 80f * this._position), color), 12);
            // Knob x moves from 4 to 25. At position 0.5 it is 14.5, which Math.Round's default
            // to-even rule turns into 14.
            Theme.PaintTint(e.Graphics, new Rectangle((int)Math.Round(4f + 21f * this._position), 7, 16, 16), Color.FromArgb(220, Theme.Text), 8);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this._animation.Dispose();
            }
            base.Dispose(disposing);
        }
        private void OnAnimationTick(object sender, EventArgs e)
        {
            float progress = Math.Min(1f, (float)(this._clock.Elapsed.TotalMilliseconds / 180.0));
            // Smoothstep easing: progress 0.5 gives 0.5 and progress 0.25 gives 0.15625, so
            // movement starts and ends slowly.
            float eased = progress * progress * (3f - 2f * progress);
            this._position = this._from + (this._target - this._from) * eased;
            if (progress >= 1f)
            {
                // Snaps exactly to the target to drop any float remainder, then stops both the
                // timer and the clock.
                this._position = this._target;
                this._animation.Stop();
                this._clock.Stop();
            }
            Invalidate();
        }
    }
}
