/*
 * A drop-down picker drawn as a FlatButton that shows the selected option's text and a chevron.
 * Clicking it lays out a borderless ToolStripDropDown that hosts a motionless ParticleBackdrop
 * holding one quiet FlatButton per option. Choosing a button sets SelectedIndex, closes the menu
 * and raises Changed with the index. Setting SelectedIndex from code does not raise Changed.
 */
using App;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Fonts;

namespace Layouts
{
    internal sealed class ComboSelector : FlatButton
    {
        /// <summary>
        /// Holds one option's index and the owning selector, for that option's button click.
        /// </summary>
        private sealed class OptionHandler
        {
            public int index;

            public ComboSelector owner;

            internal void OnOptionClicked(object sender, EventArgs e)
            {
                owner.SelectedIndex = index;
                owner._menu.Close();
                // Changed fires after the menu closes, and it also fires when the chosen index
                // equals the current one.
                owner.Changed?.Invoke(index);
            }
        }

        private sealed class DropDownMenu : ToolStripDropDown
        {
            internal DropDownMenu()
            {
                this.BackColor = Theme.Background;
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams createParams = base.CreateParams;
                    // Masks bits out of the default style and extended style before the drop-down
                    // window is created; all other bits pass through unchanged.
                    createParams.Style &= -12582913;
                    createParams.ExStyle &= -131842;
                    return createParams;
                }
            }
        }

        private sealed class MenuRenderer : ToolStripProfessionalRenderer
        {
            /// <summary>
            /// Left empty so no border is drawn around the menu.
            /// </summary>
            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
            }

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                using (SolidBrush brush = new SolidBrush(Theme.Background))
                {
                    e.Graphics.FillRectangle(brush, e.AffectedBounds);
                }
            }
        }

        private readonly string[] _options;

        private readonly ToolStripControlHost _host;

        private readonly ToolStripDropDown _menu = new DropDownMenu
        {
            AutoSize = false,
            Padding = Padding.Empty,
            Margin = Padding.Empty,
            Opacity = 0.96,
            DropShadowEnabled = false
        };

        /// <summary>
        /// With motion off, only the static gradient shows behind the option buttons.
        /// </summary>
        private readonly ParticleBackdrop _list = new ParticleBackdrop
        {
            Motion = false
        };

        private int _selected;

        internal int SelectedIndex
        {
            get
            {
                return _selected;
            }
            set
            {
                // Clamped into the option range, so -1 selects the first option and any larger
                // value selects the last; the label text follows the selection.
                _selected = Math.Max(0, Math.Min(_options.Length - 1, value));
                base.Text = _options[_selected];
                Invalidate();
            }
        }

        internal event Action<int> Changed;
        internal ComboSelector(string[] options)
        {
            this._options = options;
            this.Font = Theme.CreateFont(9f, false, StringTable.CachedText7());
            this.Height = 34;
            // Width becomes the widest measured option plus 52 px, which covers the 42 px that
            // DrawLabel keeps out of the text box.
            this.Width = 0;
            foreach (string text in options)
            {
                this.Width = Math.Max(this.Width, TextRenderer.MeasureText(text, this.Font, Size.Empty, TextFormatFlags.NoPadding).Width + 52);
            }
            this.AccessibleRole = AccessibleRole.ComboBox;
            this._menu.Renderer = new MenuRenderer();
            this._host = new ToolStripControlHost(_list)
            {
                AutoSize = false,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            this._menu.Items.Add(_host);
            // Buttons are added in option order, so a child's index in _list.Controls equals its
            // option index; ShowMenu relies on this.
            for (int i = 0; i < options.Length; i++)
            {
                OptionHandler handler = new OptionHandler();
                handler.owner = this;
                handler.index = i;
                FlatButton optionButton = new FlatButton
                {
                    Text = options[i],
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = this.Font,
                    Quiet = true,
                    TabStop = true
                };
                optionButton.Click += handler.OnOptionClicked;
                this._list.Controls.Add(optionButton);
            }
            this.Click += OnSelectorClicked;
            // Done last so the label shows the first option.
            SelectedIndex = 0;
        }
        private void ShowMenu()
        {
            Rectangle rectangle = Screen.FromControl(this).WorkingArea;
            // Row height splits the working-area height among the options and is held to 22..34
            // px. On a 1040 px area, three options give 34, and fifty options give (1040-8)/50 =
            // 20, which is raised to 22.
            int rowHeight = Math.Min(34, Math.Max(22, (rectangle.Height - 8) / _options.Length));
            // The extra 2 px leaves a 1 px frame above and below, matching the 1 px insets in
            // SetBounds.
            int menuHeight = _options.Length * rowHeight + 2;
            _list.Size = new Size(base.Width, menuHeight);
            this._host.Size = this._list.Size;
            this._menu.Size = this._list.Size;
            for (int i = 0; i < _list.Controls.Count; i++)
            {
                FlatButton optionButton = (FlatButton)_list.Controls[i];
                optionButton.SetBounds(1, 1 + i * rowHeight, base.Width - 2, rowHeight);
                // Selected is reset on every open, so the highlight tracks the current option.
                optionButton.Selected = i == this._selected;
            }
            Point location = PointToScreen(new Point(0, base.Height + 4));
            // The menu opens 4 px below the selector. If that would pass the bottom of the working
            // area, it opens 4 px above instead, and then both axes are clamped into the working
            // area.
            if (location.Y + menuHeight > rectangle.Bottom)
            {
                location.Y = PointToScreen(Point.Empty).Y - menuHeight - 4;
            }
            location.Y = Math.Max(rectangle.Top, Math.Min(rectangle.Bottom - menuHeight, location.Y));
            location.X = Math.Max(rectangle.Left, Math.Min(rectangle.Right - base.Width, location.X));
            this._menu.Show(location);
        }
        protected override void DrawLabel(Graphics graphics, Color color)
        {
            // The text box stops 30 px before the right edge to leave room for the chevron. Unlike
            // the base class, it does not use an ellipsis.
            TextRenderer.DrawText(graphics, base.Text, this.Font, new Rectangle(12, 0, base.Width - 42, base.Height), color, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            using (Pen pen = new Pen(color, 1.5f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            {
                // Three points form a down-pointing chevron 8 px wide and 4 px deep, centred 19 px
                // from the right edge and centred vertically.
                graphics.DrawLines(pen, new PointF[3]
                {
                    new PointF(base.Width - 23, base.Height / 2f - 2f),
                    new PointF(base.Width - 19, base.Height / 2f + 2f),
                    new PointF(base.Width - 15, base.Height / 2f - 2f)
                });
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The menu is not in this control's Controls collection, so it is disposed here
                // explicitly.
                this._menu.Dispose();
            }
            base.Dispose(disposing);
        }
        private void OnSelectorClicked(object sender, EventArgs e)
        {
            ShowMenu();
        }
    }
}
