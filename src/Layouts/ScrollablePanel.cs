/*
 * A panel that scrolls one content control vertically by moving it to a negative Y, using the
 * mouse wheel and a custom-drawn thumb instead of scrollbars. SetContent disposes any previous
 * content and listens for the new content's size changes. Resizes, wheel turns and thumb drags all
 * go through Arrange, which clamps the offset and repositions and resizes the content. When the
 * content is taller than the panel, a 16 px strip on the right is reserved for the thumb.
 */
using App;
using System;
using System.Drawing;
using System.Windows.Forms;
using Fonts;

namespace Layouts
{
    internal sealed class ScrollablePanel : TintedPanel
    {
        private Control _content;
        private int _offset;
        private int _grabY;
        private int _grabOffset;
        private bool _dragging;
        /// <summary>
        /// Guards Arrange against re-entry: setting the content's Width raises its SizeChanged,
        /// which would call Arrange again.
        /// </summary>
        private bool _arranging;
        internal bool CanScroll
        {
            get
            {
                if (this._content != null)
                {
                    return this._content.Height > ClientSize.Height;
                }
                return false;
            }
        }
        internal int ContentWidth
        {
            get
            {
                return ClientSize.Width - (this.CanScroll ? 16 : 0);
            }
        }
        internal ScrollablePanel()
        {
        }
        internal void SetContent(Control content)
        {
            // Earlier content is disposed, not just removed. Calling ClearContent(false) first
            // keeps it, because this call then finds nothing to clear.
            ClearContent(true);
            this._content = content;
            this._offset = 0;
            Controls.Add(content);
            content.SizeChanged += OnContentSizeChanged;
            Arrange();
        }
        internal void ClearContent(bool dispose)
        {
            if (this._content == null)
            {
                return;
            }
            Control content = this._content;
            this._content = null;
            content.SizeChanged -= OnContentSizeChanged;
            Controls.Remove(content);
            if (dispose)
            {
                content.Dispose();
            }
            this._offset = 0;
        }
        private void Arrange()
        {
            if (this._arranging || this._content == null)
            {
                return;
            }
            this._arranging = true;
            // The offset stays within 0..(content height − client height). For 1000 px of content
            // in a 400 px panel that is 0..600; content that fits forces 0.
            this._offset = Math.Max(0, Math.Min(this._offset, Math.Max(0, this._content.Height - ClientSize.Height)));
            this._content.Location = new Point(0, -this._offset);
            this._content.Width = Math.Max(1, this.ContentWidth);
            this._arranging = false;
            Invalidate();
        }
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Arrange();
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Integer division runs first, so one notch (120) scrolls 60 px and any delta smaller
            // than 120 does not scroll.
            this._offset -= e.Delta / 120 * 60;
            Arrange();
        }
        private Rectangle GetThumbBounds()
        {
            // Thumb length is proportional to the visible fraction, with a minimum of 32 px: a 400
            // px panel over 1000 px of content gives 160. Its top moves from 0 to Height − thumb
            // length as the offset goes from 0 to its maximum.
            int thumbHeight = Math.Max(32, Height * Height / Math.Max(1, this._content.Height));
            return new Rectangle(Width - 7, this._offset * (Height - thumbHeight) / Math.Max(1, this._content.Height - Height), 4, thumbHeight);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only presses in the right 16 px strip act, and only when there is something to
            // scroll.
            if (!this.CanScroll || e.X < Width - 16)
            {
                return;
            }
            if (!this.GetThumbBounds().Contains(e.Location))
            {
                // A press off the thumb jumps proportionally: clicking at 100 px in a 400 px panel
                // over 1000 px of content sets the offset to 150, and a drag continues from there.
                this._offset = (int)((double)e.Y / Math.Max(1, Height) * (this._content.Height - Height));
                Arrange();
            }
            this._grabY = e.Y;
            this._grabOffset = this._offset;
            this._dragging = true;
            // Capture keeps move and up events arriving while the pointer is outside the panel.
            Capture = true;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (this._dragging)
            {
                // Pointer travel is scaled by scroll range over thumb track: with a range of 600
                // and a track of 240, moving 10 px scrolls 25 px.
                this._offset = this._grabOffset + (e.Y - this._grabY) * (this._content.Height - Height) / Math.Max(1, Height - this.GetThumbBounds().Height);
                Arrange();
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            this._dragging = false;
            Capture = false;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!this.CanScroll)
            {
                return;
            }
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Color.FromArgb(85, 101, 119), 4f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            })
            {
                Rectangle rectangle = this.GetThumbBounds();
                // The thumb is drawn as a 4 px round-capped line, shortened by 2 px at each end.
                e.Graphics.DrawLine(pen, rectangle.X, rectangle.Y + 2, rectangle.X, rectangle.Bottom - 2);
            }
        }
        private void OnContentSizeChanged(object sender, EventArgs e)
        {
            Arrange();
        }
    }
}
