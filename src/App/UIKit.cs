/*
 * Maps older style names onto Theme and defines small control subclasses used across the UI.
 * LegacyTheme forwards colors and fonts to Theme, with Panel, Card and Hover sharing one color and
 * Line being transparent. FilledPanel paints a rounded translucent fill and reports the same fill,
 * bounds and radius through ITintProvider. ServerButton can draw a logo in place of its label, and
 * NavItem carries a job id with a left-aligned default.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Fonts;
using LanvaVel.Contracts;

namespace App
{
	internal static class LegacyTheme
	{
		internal static void StyleForm(Form window)
		{
		}
		internal static Color Canvas { get { return Theme.Background; } }
		internal static Color Panel { get { return Theme.Panel; } }
		internal static Color Card { get { return Theme.Panel; } }
		internal static Color Hover { get { return Theme.Panel; } }
		internal static Color Line { get { return System.Drawing.Color.Transparent; } }
		internal static Color Text { get { return Theme.Text; } }
		internal static Color Muted { get { return Theme.Muted; } }
		internal static Color Accent { get { return Theme.Accent; } }
		internal static Color Danger { get { return System.Drawing.Color.FromArgb(222, 135, 122); } }
		/// <summary>
		/// Only the Bold flag is passed on; italic, underline and strikeout styles are dropped.
		/// </summary>
		internal static Font Font(float size = 10F, FontStyle style = FontStyle.Regular) { return Theme.CreateFont(size, (style & FontStyle.Bold) != 0, StringTable.CachedText7()); }
		internal static Font TitleFont(float size = 25F) { return Theme.CreateFont(size, true, StringTable.CachedText7()); }
		internal static Label CreateLabel(string text, float size = 10F, bool bold = false, bool secondary = false)
		{
			var label = Theme.CreateLabel(text, size, bold, secondary ? Muted : Text); label.AutoSize = true; return label;
		}
		internal static void Center(Form window)
		{
			// Screen.FromControl picks the screen holding most of the window. Integer division
			// centers it, so a 1920-wide working area at left 0 with an 800-wide window gives x =
			// 560.
			Rectangle area = Screen.FromControl(window).WorkingArea;
			window.Location = new Point(area.Left + (area.Width - window.Width) / 2, area.Top + (area.Height - window.Height) / 2);
		}
		internal static System.Drawing.Drawing2D.GraphicsPath Round(Rectangle bounds, int radius=0)
		{
			return Theme.CreateRoundedPath(bounds, radius);
		}
	}
	internal class FilledPanel : TintedPanel, ITintProvider
	{
		/// <summary>
		/// These values match what OnPaint draws, the client rectangle at radius 8, so anything
		/// reading the tint reproduces the same shape.
		/// </summary>
		public Color Tint { get { return Fill; } }
		public Rectangle TintBounds { get { return ClientRectangle; } }
		public int TintRadius { get { return 8; } }
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Theme.PaintTint(e.Graphics, ClientRectangle, Fill, 8);
			// The border is drawn only when its alpha is nonzero. The path is one pixel smaller so
			// the right and bottom edges stay inside the client area.
			if (Border.A != 0)
				using (Pen pen = new Pen(Border)) using (System.Drawing.Drawing2D.GraphicsPath path = Theme.CreateRoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 8)) e.Graphics.DrawPath(pen, path);
		}
		/// <summary>
		/// The default fill is the theme text color at alpha 18 of 255.
		/// </summary>
		public Color Fill { get; set; } = Color.FromArgb(18, Theme.Text);
		public Color Border { get; set; } = Color.Transparent;
	}
    internal class ActionButton:FlatButton
    {
    }
    internal sealed class ServerButton : FlatButton
    {
		public Image Logo { get; set; }
        internal ServerButton() { Quiet=true; }
        protected override void DrawLabel(Graphics g, Color tint)
        {
            // Without a logo the normal label is drawn; with one, only the logo is drawn and the
            // text is not.
            if(Logo == null) { base.DrawLabel(g, tint); return; }
            // The logo keeps its aspect ratio within the width less 28 and the height less 16. A
            // 400×100 logo on a 200×100 button gives min(0.43, 0.84) = 0.43, so it draws at
            // 172×43, centered.
            float scale = Math.Min((Width - 28F) / Logo.Width, (Height - 16F) / Logo.Height);
            int w = (int)(Logo.Width * scale), h = (int)(Logo.Height * scale);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(Logo, new Rectangle((Width - w) / 2, (Height - h) / 2, w, h));
        }
        /// <summary>
        /// The button owns its logo and disposes it along with itself.
        /// </summary>
        protected override void Dispose(bool disposing) { if(disposing && Logo != null) Logo.Dispose(); base.Dispose(disposing); }
    }
    internal sealed class NavItem : FlatButton
    {
		public string JobId{get;}
        /// <summary>
        /// Any alignment other than MiddleCenter reads as false, and setting false always gives
        /// MiddleLeft.
        /// </summary>
        public bool CenterText { get { return TextAlign == ContentAlignment.MiddleCenter; } set { TextAlign = value ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft; } }
        internal NavItem(string id, string title, string description){JobId=id; Text=title; Quiet=true; TextAlign = ContentAlignment.MiddleLeft; Font = Theme.CreateFont(9.5F, false, StringTable.CachedText7());}
    }
    internal sealed class SettingCheckBox : ToggleSwitch{}
}
