using System;
using System.Windows.Forms;

namespace LanvaVel.Russia.Controls
{
    /// <summary>
    /// A Panel that shows one content control and, when the content is taller than the panel, a
    /// scroll bar at the right that moves it. The owner sizes the content.
    /// </summary>
    internal class ScrollHost : Panel
    {
        internal ScrollBar ScrollBar { get; } = new ScrollBar { Dock = DockStyle.Right };
        internal Control Content { get; }

        internal ScrollHost(Control content)
        {
            Content = content;
            Controls.Add(content);
            Controls.Add(ScrollBar);
            ScrollBar.ValueChanged += (sender, e) => content.Top = -ScrollBar.Value;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            ScrollBar.Maximum = Math.Max(0, Content.Height - Height);
            ScrollBar.Visible = ScrollBar.Maximum > 0;
            if (Content.Top != -ScrollBar.Value)
                Content.Top = -ScrollBar.Value;
        }
    }
}
