/*
 * Applies one dark color scheme and font to WinForms forms and their custom controls, then
 * rebuilds a settings page into a vertical stack of full-width rows. ArrangePage first themes the
 * page recursively through ApplyTheme, then sorts its top-level controls into hidden panels,
 * settings and info items. It wraps each setting or info item in a bordered row whose SizeChanged
 * handler lays out its contents and sets its height. Label texts from the info items of most pages
 * are stored per form and read back through GetJobGuides. A page-level resize handler keeps every
 * row as wide as the page and the page as tall as the stacked rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LanvaVel.Russia;
using LanvaVel.Russia.Controls;
using LanvaVel.Russia.Forms;
using LanvaVel.Russia.Game;
using App.Text;
using ComboBox = LanvaVel.Russia.Controls.ComboBox;
using ScrollBar = LanvaVel.Russia.Controls.ScrollBar;

namespace Automation
{
  internal static class FormTheme
  {
    /// <summary>
    /// Keyed weakly by form, so an entry does not keep a closed form alive; ArrangePage replaces a
    /// page's entry each time it runs on that page.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, string[]> JobGuides =
      new ConditionalWeakTable<Form, string[]>();

    /// <summary>
    /// Background of forms, scroll hosts and text boxes, and the off fill of check boxes.
    /// </summary>
    internal static readonly Color Canvas = Color.FromArgb(20, 24, 22);

    internal static readonly Color Ink = Color.FromArgb(239, 242, 235);

    internal static readonly Color Muted = Color.FromArgb(159, 169, 158);

    /// <summary>
    /// Fill for on states and slider progress.
    /// </summary>
    internal static readonly Color Accent = Color.FromArgb(165, 199, 134);

    internal static readonly Color Tint = Color.FromArgb(36, 43, 36);

    /// <summary>
    /// Track, off-state and border color.
    /// </summary>
    internal static readonly Color Line = Color.FromArgb(57, 64, 57);

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(
      IntPtr hwnd,
      int attribute,
      ref int value,
      int size);

    internal static string[] GetJobGuides(Form form)
    {
      string[] guides;
      // Returns a copy, so callers cannot change the stored array; a form never arranged gives an
      // empty array.
      return FormTheme.JobGuides.TryGetValue(form, out guides) ? (string[]) guides.Clone() : Array.Empty<string>();
    }

    private static string[] GetDefaultGuides(string pageName)
    {
      // The last guide line is shared by both job pages; any other page name gets no default
      // guides.
      if (pageName == StringTable.JobPageName())
      {
        return new string[4]
        {
          StringTable.JobGuide1(),
          StringTable.JobGuide2(),
          StringTable.JobGuide3(),
          StringTable.JobGuideLast()
        };
      }
      if (pageName == StringTable.AltJobPageName())
      {
        return new string[4]
        {
          StringTable.AltJobGuide1(),
          StringTable.AltJobGuide2(),
          StringTable.AltJobGuide3(),
          StringTable.JobGuideLast()
        };
      }
      return Array.Empty<string>();
    }

    private static bool HasEditors(Control container)
    {
      foreach (Control control in container.Controls)
      {
        // A child counts as an editor if it carries the editor tag (even a Label does), or is
        // neither a Label nor a Panel, or is a Panel that holds editors itself. An empty container
        // gives false.
        if (object.Equals(control.Tag, StringTable.EditorTag()) || !(control is Label) && (!(control is Panel) || FormTheme.HasEditors(control)))
          return true;
      }
      return false;
    }

    private static IEnumerable<string> GetLabelTexts(Control source)
    {
      // Depth-first: a label's own trimmed text comes before its children's, and each level is
      // read top to bottom, then left to right. Blank labels are skipped.
      if (source is Label && !string.IsNullOrWhiteSpace(source.Text))
        yield return source.Text.Trim();
      foreach (Control child in source.Controls.Cast<Control>().OrderBy(item => item.Top).ThenBy(item => item.Left))
      {
        foreach (string text in FormTheme.GetLabelTexts(child))
          yield return text;
      }
    }

    private static void ApplyDarkTitleBar(Form form)
    {
      try
      {
        // Both attributes are passed as a 4-byte int set to 1; the HRESULT is ignored, and only a
        // missing DLL is swallowed.
        int darkMode = 1;
        int cornerPreference = 1;
        FormTheme.DwmSetWindowAttribute(form.Handle, 20, ref darkMode, 4);
        FormTheme.DwmSetWindowAttribute(form.Handle, 33, ref cornerPreference, 4);
      }
      catch (DllNotFoundException)
      {
      }
    }

    internal static Font CreateFont(float size = 10f, FontStyle style = FontStyle.Regular)
    {
      // Every themed font uses the family from the string table; only size and style vary.
      return new Font(StringTable.FontFamily(), size, style);
    }

    internal static GraphicsPath CreateRectanglePath(Rectangle bounds, int radius)
    {
      // The caller owns the returned path and must dispose it.
      GraphicsPath path = new GraphicsPath();
      path.AddRectangle(bounds);
      return path;
    }

    internal static Label CreateLabel(
      string text,
      float size = 10f,
      Color? color = null,
      bool bold = false)
    {
      Label label = new Label();
      label.Text = text;
      label.AutoSize = true;
      label.Font = FormTheme.CreateFont(size, bold ? FontStyle.Bold : FontStyle.Regular);
      label.ForeColor = color ?? FormTheme.Ink;
      label.BackColor = Color.Transparent;
      // With mnemonics off, an ampersand in the text is shown as written.
      label.UseMnemonic = false;
      return label;
    }

    internal static void ApplyTheme(Control control)
    {
      if (control is Form form)
      {
        // The handler reapplies the title bar whenever the handle is created again, and the direct
        // call covers a form whose handle already exists.
        form.HandleCreated += (sender, e) => FormTheme.ApplyDarkTitleBar(form);
        if (form.IsHandleCreated)
          FormTheme.ApplyDarkTitleBar(form);
      }
      // Layout is suspended while properties change, and ResumeLayout(false) at the end does not
      // force an immediate layout pass.
      control.SuspendLayout();
      if (control is ContainerControl container)
        container.AutoScaleMode = AutoScaleMode.None;
      control.Font = FormTheme.CreateFont();
      control.ForeColor = FormTheme.Ink;
      // General colors are set first, so the type-specific blocks below override them. For
      // example, a Button ends with Tint, not the dark default.
      control.BackColor = control is Form || control is ScrollHost ? FormTheme.Canvas : Color.FromArgb(25, 30, 26);
      if (control is Label)
        control.BackColor = Color.Transparent;
      if (control is TextBox textBox)
      {
        textBox.BackColor = FormTheme.Canvas;
        textBox.BorderStyle = BorderStyle.FixedSingle;
      }
      if (control is Slider slider)
      {
        slider.TrackColor = FormTheme.Line;
        slider.FillColor = FormTheme.Accent;
        slider.ThumbColor = FormTheme.Ink;
        slider.ThumbRadius = 3;
        slider.ValueColor = FormTheme.Ink;
        slider.ValueFont = FormTheme.CreateFont(9.5f);
      }
      if (control is ToggleSwitch toggleSwitch)
      {
        toggleSwitch.OnBackColor = FormTheme.Accent;
        toggleSwitch.OffBackColor = FormTheme.Line;
        toggleSwitch.ThumbColor = FormTheme.Ink;
        toggleSwitch.UseThumbShadow = false;
        toggleSwitch.Cursor = Cursors.Hand;
      }
      if (control is PinkCheckBox pinkCheckBox)
      {
        pinkCheckBox.OnBackColor = FormTheme.Accent;
        pinkCheckBox.OffBackColor = FormTheme.Canvas;
        pinkCheckBox.OffBorderColor = FormTheme.Muted;
        pinkCheckBox.CheckMarkColor = FormTheme.Canvas;
      }
      if (control is ComboBox comboBox)
      {
        comboBox.FillColor = FormTheme.Canvas;
        comboBox.HeaderHeight = 30;
        comboBox.ItemHeight = 30;
      }
      if (control is CommandButton commandButton)
      {
        commandButton.CornerRadius = 0;
        commandButton.BackColorNormal = FormTheme.Tint;
        commandButton.BackColorHover = Color.FromArgb(54, 63, 53);
        commandButton.BackColorPressed = Color.FromArgb(29, 35, 29);
        commandButton.BorderColorNormal = commandButton.BorderColorHover = commandButton.BorderColorPressed = FormTheme.Line;
        commandButton.ForeColor = FormTheme.Ink;
        commandButton.Font = FormTheme.CreateFont(9.5f);
        commandButton.HorizontalPadding = 10;
      }
      if (control is ScrollBar scrollBar)
      {
        scrollBar.TrackColor = FormTheme.Canvas;
        scrollBar.ThumbColor = Color.FromArgb(87, 100, 86);
        scrollBar.ThumbHoverColor = FormTheme.Muted;
      }
      if (control is Button button)
      {
        button.BackgroundImage = null;
        button.Image = null;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = FormTheme.Tint;
        button.ForeColor = FormTheme.Ink;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(54, 63, 53);
        button.FlatAppearance.MouseDownBackColor = FormTheme.Canvas;
      }
      // Children are themed after their parent, so a child's type rules override anything
      // inherited from the parent.
      foreach (Control child in control.Controls)
        FormTheme.ApplyTheme(child);
      control.ResumeLayout(false);
    }

    internal static int GetEditorWidth(Control editor, int rowWidth)
    {
      // Tagged editors and toggles are fixed at 92 px. Sliders and combo boxes scale with the row:
      // with a 600 px row, a slider gets min(240, 216) = 216 and a combo box min(220, 198) = 198.
      if (object.Equals(editor.Tag, StringTable.EditorTag()))
        return 92;
      if (editor is Slider)
        return Math.Min(240, rowWidth * 36 / 100);
      if (editor is ToggleSwitch)
        return 92;
      if (editor is ComboBox)
        return Math.Min(220, rowWidth * 33 / 100);
      if (editor is PictureBox)
        return Math.Min(80, editor.Width);
      if (editor is CheckBox)
        return Math.Max(24, Math.Min(editor.Width, 120));
      // Text boxes are clamped to 90–200 px. Any other control is sized to its measured text plus
      // 24 px, clamped to 100–280.
      return editor is TextBox ? Math.Min(200, Math.Max(90, editor.Width)) : Math.Min(280, Math.Max(100, TextRenderer.MeasureText(editor.Text, editor.Font).Width + 24));
    }

    internal static int MeasureLabelHeight(Label label, int width)
    {
      // Wraps the text at a width of at least 60 px, adds 2 px and never returns less than 20.
      return Math.Max(20, TextRenderer.MeasureText(label.Text, label.Font, new Size(Math.Max(60, width), 2000), TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 2);
    }

    internal static void ArrangePage(Form page)
    {
      FormTheme.ApplyTheme(page);
      // Takes a position-sorted snapshot before the page is cleared; this order becomes the row
      // order.
      Control[] controls = page.Controls.Cast<Control>().OrderBy(item => item.Top).ThenBy(item => item.Left).ToArray();
      HiddenPanel[] hiddenPanels = controls.OfType<HiddenPanel>().ToArray();
      // Uses the same test as HasEditors, applied to the top-level controls: labels and
      // editor-less panels fall through to infos.
      Control[] settings = controls.Except(hiddenPanels).Where(item => !(item is Label) && (!(item is Panel) || FormTheme.HasEditors(item))).ToArray();
      Control[] infos = controls.Except(hiddenPanels).Except(settings).ToArray();
      // Every page except the info page has its info items hidden and turned into guides.
      bool hideInfo = page.Name != StringTable.InfoPageName();
      if (hideInfo)
      {
        // Remove comes first because ConditionalWeakTable.Add throws on a key that is already
        // present, so arranging a page again replaces its guides.
        FormTheme.JobGuides.Remove(page);
        string[] guides = infos.SelectMany(FormTheme.GetLabelTexts).ToArray();
        FormTheme.JobGuides.Add(page, guides.Length != 0 ? guides : FormTheme.GetDefaultGuides(page.Name));
      }
      // Clear detaches the controls without disposing them, so the snapshot can be re-added below.
      page.Controls.Clear();
      foreach (Control hiddenPanel in hiddenPanels)
        page.Controls.Add(hiddenPanel);
      if (hideInfo)
      {
        foreach (Control info in infos)
        {
          // Hidden info items stay children of the page at the origin, their text already captured
          // as guides.
          info.Visible = false;
          info.Location = Point.Empty;
          page.Controls.Add(info);
        }
      }
      // Docked to the top and auto-sized with grow and shrink in one column, so the flow's height
      // follows the stacked rows.
      FlowLayoutPanel flow = new FlowLayoutPanel();
      flow.Name = StringTable.FlowPanelName();
      flow.Dock = DockStyle.Top;
      flow.AutoSize = true;
      flow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      flow.FlowDirection = FlowDirection.TopDown;
      flow.WrapContents = false;
      flow.BackColor = FormTheme.Canvas;
      flow.Padding = new Padding(0, 0, 0, 8);
      flow.Margin = Padding.Empty;
      page.Controls.Add(flow);
      if (settings.Length != 0)
      {
        // The section header appears only when at least one setting exists.
        Label header = FormTheme.CreateLabel(page.Name == StringTable.ModePageName() || page.Name == StringTable.AltJobPageName() ? StringTable.ModeSectionHeader() : StringTable.SectionHeader(), 8.5f, FormTheme.Muted, true);
        header.Margin = new Padding(12, 0, 0, 11);
        flow.Controls.Add(header);
      }
      foreach (Control original in settings)
      {
        BorderedPanel row = new BorderedPanel();
        row.Name = StringTable.RowNamePrefix() + original.Name;
        // The 1 px bottom margin leaves a thin gap between rows.
        row.Margin = new Padding(0, 0, 0, 1);
        row.Height = 44;
        original.Dock = DockStyle.None;
        original.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        original.Location = Point.Empty;
        row.Controls.Add(original);
        flow.Controls.Add(row);
        DemorganJobSettingsRow jobRow = original as DemorganJobSettingsRow;
        if (jobRow != null)
        {
          jobRow.BackColor = Color.Transparent;
          // Each of these three row types lays itself out through LayoutRow(width) and returns its
          // height. Widths under 100 are skipped, and the height is written only when it changes,
          // to avoid needless SizeChanged events.
          row.SizeChanged += (sender, e) =>
          {
            if (row.Width < 100)
              return;
            int height = jobRow.LayoutRow(row.Width);
            jobRow.SetBounds(0, 0, row.Width, height);
            if (row.Height == height)
              return;
            row.Height = height;
          };
        }
        else
        {
          if (original is FarmSettingsRow farmRow)
          {
            farmRow.BackColor = Color.Transparent;
            row.SizeChanged += (sender, e) =>
            {
              if (row.Width < 100)
                return;
              int height = farmRow.LayoutRow(row.Width);
              farmRow.SetBounds(0, 0, row.Width, height);
              if (row.Height == height)
                return;
              row.Height = height;
            };
          }
          else
          {
            if (original is FishingSettingsRow fishingRow)
            {
              fishingRow.BackColor = Color.Transparent;
              row.SizeChanged += (sender, e) =>
              {
                if (row.Width < 100)
                  return;
                int height = fishingRow.LayoutRow(row.Width);
                fishingRow.SetBounds(0, 0, row.Width, height);
                if (row.Height == height)
                  return;
                row.Height = height;
              };
            }
            else
            {
              if (original is Panel panel)
              {
                panel.BackColor = Color.Transparent;
                // Editors are the non-label children plus tagged labels, taken left to right.
                Control[] editors = panel.Controls.Cast<Control>().Where(item => !(item is Label) || object.Equals(item.Tag, StringTable.EditorTag())).OrderBy(item => item.Left).ToArray();
                if (editors.Any(item => item is Slider))
                  editors = editors.OrderBy(item => item is ToggleSwitch ? 1 : 0).ToArray();
                Label[] labels = panel.Controls.OfType<Label>().Where(item => !object.Equals(item.Tag, StringTable.EditorTag())).OrderBy(item => item.Top).ThenBy(item => item.Left).ToArray();
                // Setting row.Height inside arrange raises SizeChanged again; this flag stops that
                // nested call.
                bool arranging = false;
                Action arrange = () =>
                {
                  if (arranging || row.Width < 100)
                    return;
                  arranging = true;
                  try
                  {
                    // Editors are placed right to left with 14 px gaps. With a 600 px row, a
                    // toggle goes at x = 494 (width 92) and a slider at x = 264 (width 216); right
                    // ends at 250, giving labels 236 px.
                    int right = row.Width - 14;
                    int editorHeight = 28;
                    foreach (Control editor in ((IEnumerable<Control>) editors).Reverse())
                    {
                      int width = FormTheme.GetEditorWidth(editor, row.Width);
                      editor.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                      if (editor is CheckBox checkBox)
                        checkBox.AutoSize = false;
                      int height = editor is ToggleSwitch ? 26 : (editor is Slider ? 28 : (editor is PictureBox ? 24 : 30));
                      editor.SetBounds(right - width, 0, width, height);
                      right -= width + 14;
                      editorHeight = Math.Max(editorHeight, height);
                    }
                    // Labels keep at least 120 px even when the editors use up the row, so the two
                    // can overlap.
                    int labelWidth = Math.Max(120, right - 14);
                    int top = 10;
                    foreach (Label label in labels)
                    {
                      label.AutoSize = false;
                      label.TextAlign = ContentAlignment.MiddleLeft;
                      label.SetBounds(14, top, labelWidth, FormTheme.MeasureLabelHeight(label, labelWidth));
                      top += label.Height + 2;
                    }
                    // One label 20 px tall ends at top = 32; with a 28 px slider the height is
                    // max(44, 40, 44) = 44, and that slider is centered at Top = 8.
                    int rowHeight = Math.Max(44, Math.Max(top + 8, editorHeight + 16));
                    foreach (Control editor in editors)
                      editor.Top = (rowHeight - editor.Height) / 2;
                    panel.Bounds = new Rectangle(0, 0, row.Width, rowHeight);
                    if (row.Height == rowHeight)
                      return;
                    row.Height = rowHeight;
                  }
                  finally
                  {
                    arranging = false;
                  }
                };
                row.SizeChanged += (sender, e) => arrange();
              }
              else
              {
                // A control with no special layout keeps its own height inside a 14 px, 8 px
                // inset, with the row at least 46 px tall.
                row.Height = Math.Max(46, original.Height + 16);
                row.SizeChanged += (sender, e) => original.SetBounds(14, 8, Math.Max(100, row.Width - 28), original.Height);
              }
            }
          }
        }
      }
      // Only the info page reaches this branch, because hideInfo is false only there.
      if (!hideInfo && infos.Length != 0)
      {
        Label header = FormTheme.CreateLabel(page.Name == StringTable.InfoPageName() ? StringTable.InfoPageHeader() : StringTable.InfoHeader(), 8.5f, FormTheme.Muted, true);
        header.Margin = new Padding(12, 22, 0, 11);
        flow.Controls.Add(header);
        foreach (Control original in infos)
        {
          BorderedPanel row = new BorderedPanel();
          row.Name = StringTable.InfoRowNamePrefix() + original.Name;
          row.Fill = FormTheme.Canvas;
          row.Border = Color.FromArgb(36, 42, 36);
          row.Height = 42;
          row.Margin = new Padding(0, 0, 0, 1);
          original.Dock = DockStyle.None;
          original.Location = Point.Empty;
          original.BackColor = Color.Transparent;
          row.Controls.Add(original);
          flow.Controls.Add(row);
          bool arranging = false;
          // One font is created per info row and shared by all of that row's labels.
          Font infoFont = FormTheme.CreateFont(9.5f);
          row.SizeChanged += (sender, e) =>
          {
            if (arranging)
              return;
            arranging = true;
            try
            {
              int top = 9;
              // Info labels are stacked by TabIndex rather than position, in muted color at the
              // row width minus 28 px.
              foreach (Label label in original.Controls.OfType<Label>().OrderBy(item => item.TabIndex))
              {
                label.AutoSize = false;
                label.ForeColor = FormTheme.Muted;
                label.Font = infoFont;
                label.TextAlign = ContentAlignment.MiddleLeft;
                label.SetBounds(14, top, Math.Max(100, row.Width - 28), FormTheme.MeasureLabelHeight(label, row.Width - 28));
                top += label.Height + 2;
              }
              // The row height follows the stacked labels, with a floor of 38 px.
              int rowHeight = Math.Max(38, top + 7);
              original.Bounds = new Rectangle(0, 0, row.Width, rowHeight);
              row.Height = rowHeight;
            }
            finally
            {
              arranging = false;
            }
          };
        }
      }
      bool resizing = false;
      // Widens every bordered row to the page's client width (at least 460 px). Headers keep their
      // auto size. The page height is then set to the flow's preferred height, at least 60.
      Action resize = () =>
      {
        if (resizing)
          return;
        resizing = true;
        try
        {
          flow.SuspendLayout();
          int width = Math.Max(460, page.ClientSize.Width);
          foreach (Control child in flow.Controls)
          {
            if (child is BorderedPanel)
              child.Width = width;
          }
          // ResumeLayout(true) lays out the flow immediately, so PreferredSize reflects the new
          // row heights.
          flow.ResumeLayout(true);
          page.Height = Math.Max(60, flow.PreferredSize.Height);
        }
        finally
        {
          resizing = false;
        }
      };
      page.SizeChanged += (sender, e) => resize();
      // When a row's own handler changes its height later, the flow auto-sizes and this handler
      // copies its height to the page, except while resize is running.
      flow.SizeChanged += (sender, e) =>
      {
        if (resizing || page.Height == flow.Height)
          return;
        page.Height = flow.Height;
      };
      // The first run sets each row's width, which fires the row handlers above and gives every
      // row its initial layout.
      resize();
    }
  }
}
