using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// The App's colours and drawing helpers. The accent follows the chosen game; every control
    /// reads it when it paints.
    /// </summary>
    internal static class Theme
    {
        internal static readonly Color Background = Color.FromArgb(17, 19, 24);
        internal static readonly Color Panel = Color.FromArgb(27, 30, 37);
        internal static readonly Color Text = Color.FromArgb(236, 239, 244);
        internal static readonly Color Muted = Color.FromArgb(142, 150, 163);
        internal static readonly Color BaseAccent = Color.FromArgb(108, 142, 255);
        internal static Color Accent { get; private set; } = BaseAccent;
        internal static event Action AccentChanged;
        /// <summary>True while a number is typed into a field, so global shortcuts stay off.</summary>
        internal static bool NumericEditing { get; private set; }

        internal static void SetAccent(Color accent)
        {
            if (Accent == accent) return;
            Accent = accent;
            AccentChanged?.Invoke();
        }

        internal static void SetNumericEditing(bool editing)
        {
            NumericEditing = editing;
        }

        internal static Font CreateFont(float size, bool bold, string family)
        {
            return new Font(family, size, bold ? FontStyle.Bold : FontStyle.Regular);
        }

        internal static Label CreateLabel(string text, float size, bool bold, Color? color)
        {
            return new Label { Text = text, Font = CreateFont(size, bold, Fonts.StringTable.CachedText7()), ForeColor = color ?? Text, BackColor = Color.Transparent, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>Mixes b into a by amount (0 gives a, 1 gives b); alpha is taken from a.</summary>
        internal static Color BlendColors(Color a, Color b, float amount)
        {
            amount = Math.Max(0f, Math.Min(1f, amount));
            return Color.FromArgb(a.A, (int)Math.Round(a.R + (b.R - a.R) * amount), (int)Math.Round(a.G + (b.G - a.G) * amount), (int)Math.Round(a.B + (b.B - a.B) * amount));
        }

        /// <summary>Fills a rounded rectangle with a (usually translucent) colour.</summary>
        internal static void PaintTint(Graphics graphics, Rectangle bounds, Color color, int radius)
        {
            if (color.A == 0 || bounds.Width <= 0 || bounds.Height <= 0) return;
            SmoothingMode mode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = CreateRoundedPath(bounds, radius))
            using (SolidBrush brush = new SolidBrush(color))
                graphics.FillPath(brush, path);
            graphics.SmoothingMode = mode;
        }

        internal static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            if (diameter <= 0)
            {
                path.AddRectangle(bounds);
                return path;
            }
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// Paints what lies behind a control: the window's backdrop frame, then the tints of the
    /// ITintProvider containers around it, outermost first.
    /// </summary>
    internal static class TintPainter
    {
        internal static void PaintWithTints(Control control, Graphics graphics)
        {
            Control backdrop = control.Parent;
            while (backdrop != null && !(backdrop is ParticleBackdrop)) backdrop = backdrop.Parent;
            if (backdrop is ParticleBackdrop frame)
                frame.DrawFrame(graphics, OffsetIn(control, frame));
            else
                graphics.Clear(Theme.Background);
            var providers = new System.Collections.Generic.List<Control>();
            for (Control parent = control.Parent; parent != null && parent != backdrop; parent = parent.Parent)
                if (parent is ITintProvider) providers.Insert(0, parent);
            foreach (Control parent in providers)
            {
                ITintProvider tint = (ITintProvider)parent;
                Point offset = OffsetIn(control, parent);
                Rectangle bounds = tint.TintBounds;
                bounds.Offset(-offset.X, -offset.Y);
                Theme.PaintTint(graphics, bounds, tint.Tint, tint.TintRadius);
            }
        }

        /// <summary>The control's position inside an ancestor's client area.</summary>
        private static Point OffsetIn(Control control, Control ancestor)
        {
            Point offset = Point.Empty;
            for (Control current = control; current != null && current != ancestor; current = current.Parent)
                offset.Offset(current.Left, current.Top);
            return offset;
        }
    }

    /// <summary>A panel whose background is what lies behind it, tints included.</summary>
    internal class TintedPanel : Panel
    {
        internal TintedPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            TintPainter.PaintWithTints(this, e.Graphics);
        }
    }

    /// <summary>
    /// A borderless window whose whole client area is a ParticleBackdrop (Canvas). While Resizable,
    /// its 6 px edges size it; the backdrop passes those points through to the form.
    /// </summary>
    internal class BaseForm : Form
    {
        internal ParticleBackdrop Canvas { get; } = new ParticleBackdrop { Dock = DockStyle.Fill };
        internal bool Resizable { get; set; } = true;

        internal BaseForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Theme.Background;
            Controls.Add(Canvas);
        }

        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);
            if (message.Msg != 132 || !Resizable || WindowState != FormWindowState.Normal) return;
            long lParam = message.LParam.ToInt64();
            Point point = PointToClient(new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF)));
            bool left = point.X < 6, right = point.X >= ClientSize.Width - 6, top = point.Y < 6, bottom = point.Y >= ClientSize.Height - 6;
            // HTLEFT 10, HTRIGHT 11, HTTOP 12, HTTOPLEFT 13, HTTOPRIGHT 14, HTBOTTOM 15,
            // HTBOTTOMLEFT 16, HTBOTTOMRIGHT 17.
            int hit = top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : right ? 11 : 0;
            if (hit != 0) message.Result = (IntPtr)hit;
        }
    }
}
