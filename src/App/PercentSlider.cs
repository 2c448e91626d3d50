using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Fonts;

namespace App
{
    internal sealed class PercentSlider : Control
    {
        internal event Action<int> Changed;
        internal int Value
        {
            get { return _value; }
            set { _value = Math.Max(1, Math.Min(100, value)); Invalidate(); Changed?.Invoke(_value); }
        }
        int _value = 50;
        readonly TextBox _input = new TextBox { BorderStyle = BorderStyle.None, TextAlign = HorizontalAlignment.Center, Visible = false, Font = Theme.CreateFont(9.0f, true, StringTable.CachedText7()), ForeColor = Theme.Text, MaxLength = 1024 };
        bool _editing;
        internal PercentSlider()
        {
            SetStyle(ControlStyles.Opaque, true);
            Size = new Size(226, 36);
            BackColor = Theme.Background;
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.Slider;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Controls.Add(_input);
            _input.KeyDown += HandleInputKeyDown;
            _input.KeyPress += (sender, e) => { if (!Char.IsControl(e.KeyChar) && !Char.IsDigit(e.KeyChar) && e.KeyChar != '-' && e.KeyChar != '+') e.Handled = true; };
            _input.LostFocus += HandleInputLostFocus;
            MouseDown += HandleMouseDown;
            MouseMove += HandleMouseMove;
            MouseUp += HandleMouseUp;
            SizeChanged += HandleSizeChanged;
        }
        void BeginEdit()
        {
            _editing = true;
            _input.BackColor = Theme.BlendColors(Theme.Background, Theme.Accent, 0.1f);
            _input.Text = Value.ToString();
            _input.Visible = true;
            _input.SetBounds(Width - 40, 10, 36, _input.PreferredHeight);
            _input.Focus();
            _input.SelectAll();
            Theme.SetNumericEditing(true);
        }
        internal void CommitEdit()
        {
            EndEdit(true);
        }
        void EndEdit(bool commit)
        {
            if (!_editing) return;
            _editing = false;
            int newValue = commit ? ParseValue(_input.Text, Value) : Value;
            _input.Visible = false;
            Value = newValue;
            Theme.SetNumericEditing(false);
        }
        protected override void Dispose(bool disposing) { if (disposing) EndEdit(false); base.Dispose(disposing); }
        protected override void OnPaintBackground(PaintEventArgs e) { }
        internal static int ParseValue(string text, int fallback)
        {
            var trimmed = (text ?? String.Empty).Trim();
            long parsed;
            if (Int64.TryParse(trimmed, out parsed)) return (int)Math.Max(1L, Math.Min(100L, parsed));
            var digits = trimmed.TrimStart('+', '-');
            if (digits.Length > 0 && digits.All(ch => '0' <= ch && ch <= '9')) return trimmed.StartsWith(StringTable.CachedText70(), StringComparison.Ordinal) ? 1 : 100;
            return fallback;
        }
        void SetValueFromX(int x)
        {
            Value = 1 + (int)Math.Round(99.0 * (x - 8) / Math.Max(1, Width - 65));
        }
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Left: case Keys.Right: case Keys.Home: case Keys.End: case Keys.Return: return true;
                default: return base.IsInputKey(keyData);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Left) { Value--; return; }
            if (e.KeyCode == Keys.Right) { Value++; return; }
            if (e.KeyCode == Keys.Home) { Value = 1; return; }
            if (e.KeyCode == Keys.End) { Value = 100; return; }
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.F2) BeginEdit();
        }
        void HandleInputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) { EndEdit(e.KeyCode == Keys.Return); Focus(); e.Handled = true; e.SuppressKeyPress = true; }
        }
        void HandleInputLostFocus(object sender, EventArgs e) { EndEdit(true); }
        void HandleMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            if (e.X >= Width - 48) { BeginEdit(); return; }
            Focus();
            Capture = true;
            SetValueFromX(e.X);
        }
        void HandleMouseMove(object sender, MouseEventArgs e) { if (Capture && e.Button == MouseButtons.Left) SetValueFromX(e.X); }
        void HandleMouseUp(object sender, MouseEventArgs e) { Capture = false; }
        void HandleSizeChanged(object sender, EventArgs e) { _input.SetBounds(Width - 40, 10, 36, _input.PreferredHeight); }
        protected override void OnPaint(PaintEventArgs e)
        {
            TintPainter.PaintWithTints(this, e.Graphics);
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int trackEnd = Width - 57, thumbX = 8 + (trackEnd - 8) * (Value - 1) / 99;
            using (var trackPen = new Pen(Color.FromArgb(65, Theme.Text), 4.0f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                graphics.DrawLine(trackPen, 8, 18, trackEnd, 18);
            using (var fillPen = new Pen(Color.FromArgb(185, Enabled ? Theme.Accent : Theme.Muted), 4.0f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                graphics.DrawLine(fillPen, 8, 18, thumbX, 18);
            Theme.PaintTint(graphics, new Rectangle(thumbX - 6, 12, 12, 12), Color.FromArgb(220, Enabled ? Theme.Accent : Theme.Muted), 6);
            Theme.PaintTint(graphics, new Rectangle(Width - 43, 3, 42, 30), Color.FromArgb(20, Theme.Text), 6);
            if (!_input.Visible) TextRenderer.DrawText(graphics, Value.ToString(), _input.Font, new Rectangle(Width - 43, 3, 42, 30), Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
