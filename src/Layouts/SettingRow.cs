using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Layouts
{
    internal sealed class SettingRow : App.TintedPanel, App.ITintProvider
    {
        readonly Label _title;
        readonly List<Control> _editors;
        public Color Tint { get { return Color.FromArgb(14, App.Theme.Accent); } }
        public Rectangle TintBounds { get { return new Rectangle(0, 4, Width, Math.Max(0, Height - 8)); } }
        public int TintRadius { get { return 8; } }
        internal SettingRow(string title, string description, params Control[] editors)
        {
            Height = 70;
            Margin = Padding.Empty;
            _title = App.Theme.CreateLabel(title, 10.0f, false, null);
            _editors = new List<Control>(editors);
            Controls.Add(_title);
            Controls.AddRange(editors);
            SizeChanged += HandleSizeChanged;
        }
        void LayoutEditors()
        {
            int right = Width - 22;
            for (int index = _editors.Count - 1; index >= 0; index--)
            {
                var editor = _editors[index];
                editor.Location = new Point(right - editor.Width, (Height - editor.Height) / 2);
                right = editor.Left - 16;
            }
            int titleWidth = Math.Max(50, right - 14);
            _title.SetBounds(22, 0, titleWidth, Height);
            _title.AutoEllipsis = false;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            App.Theme.PaintTint(e.Graphics, TintBounds, Tint, TintRadius);
        }
        void HandleSizeChanged(object sender, EventArgs e) { LayoutEditors(); }
    }
}
