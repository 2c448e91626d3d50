/*
 * A flat, owner-drawn button whose whole face is painted in OnPaint. It draws the parent's tints
 * first through TintPainter, then a rounded tint whose colour depends on Enabled, Primary,
 * Selected, hover and Quiet, and then the label through the overridable DrawLabel. Mouse enter and
 * leave flip the hover flag and invalidate, so the next paint picks up the hover colour.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Fonts;

namespace App
{
    internal class FlatButton : Button
    {
        private bool _hover;
        internal bool Primary { get; set; }
        internal bool Selected { get; set; }
        internal bool Quiet { get; set; }
        internal FlatButton()
        {
            // With Opaque and UserPaint set, the control never fills its own background, so
            // OnPaint has to cover every pixel; that is why it starts by painting the parent's
            // tints.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.FlatStyle = FlatStyle.Flat;
            this.FlatAppearance.BorderSize = 0;
            this.BackColor = Theme.Background;
            this.ForeColor = Theme.Text;
            this.Font = Theme.CreateFont(9.5f, true, StringTable.CachedText7());
            this.Cursor = Cursors.Hand;
            this.Size = new Size(132, 38);
            this.UseVisualStyleBackColor = false;
            this.MouseEnter += OnMouseEntered;
            this.MouseLeave += OnMouseLeft;
        }
        /// <summary>
        /// Left empty so nothing is drawn behind the face; OnPaint paints all of it.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            TintPainter.PaintWithTints(this, e.Graphics);
            // Precedence: a disabled button always gets the faint text tint. Otherwise Primary
            // beats Selected, Selected beats hover, and hover beats Quiet. For example, an enabled
            // Primary button under the pointer gets accent at alpha 150, or 108 when not hovered,
            // while a Quiet button with no hover gets a transparent tint.
            Color color = (Enabled ? (Primary ? Color.FromArgb(_hover ? 150 : 108, Theme.Accent) : (Selected ? Color.FromArgb(42, Theme.Accent) : (_hover ? Color.FromArgb(27, Theme.Text) : (Quiet ? Color.Transparent : Color.FromArgb(14, Theme.Text))))) : Color.FromArgb(14, Theme.Text));
            Theme.PaintTint(e.Graphics, this.ClientRectangle, color, 8);
            DrawLabel(e.Graphics, Enabled ? (Selected ? Theme.Accent : Theme.Text) : Theme.Muted);
        }
        protected virtual void DrawLabel(Graphics graphics, Color color)
        {
            // Text is inset 12 px on each side. Only MiddleLeft is honoured; every other TextAlign
            // centres the text horizontally. NoPrefix keeps an ampersand literal.
            TextRenderer.DrawText(graphics, this.Text, this.Font, new Rectangle(12, 0, Width - 24, Height), color, TextFormatFlags.EndEllipsis | ((TextAlign == ContentAlignment.MiddleLeft) ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter) | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
        private void OnMouseEntered(object sender, EventArgs e)
        {
            _hover = true;
            Invalidate();
        }
        private void OnMouseLeft(object sender, EventArgs e)
        {
            _hover = false;
            Invalidate();
        }
    }
}
