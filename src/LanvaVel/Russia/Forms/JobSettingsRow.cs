using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Automation;
using LanvaVel.Contracts;
using LanvaVel.Russia.Controls;
using ComboBox = LanvaVel.Russia.Controls.ComboBox;

namespace LanvaVel.Russia.Forms
{
    /// <summary>
    /// A job's settings, one line per binding: its title (and description) at the left and its
    /// editor at the right, which shows the binding's value and writes it back when changed.
    /// </summary>
    internal class JobSettingsRow : UserControl
    {
        private readonly List<(Label Title, Label Description, Control Editor)> lines = new List<(Label, Label, Control)>();

        internal JobSettingsRow(IReadOnlyList<SettingRowBinding> bindings)
        {
            foreach (SettingRowBinding binding in bindings)
            {
                Label title = FormTheme.CreateLabel(binding.Title);
                Label description = string.IsNullOrEmpty(binding.Description) ? null : FormTheme.CreateLabel(binding.Description, 9f, FormTheme.Muted);
                Control editor = CreateEditor(binding);
                lines.Add((title, description, editor));
                Controls.Add(title);
                if (description != null)
                    Controls.Add(description);
                Controls.Add(editor);
            }
        }

        private static Control CreateEditor(SettingRowBinding binding)
        {
            switch (binding.Kind)
            {
                case SettingKind.Toggle:
                    ToggleSwitch toggle = new ToggleSwitch { Checked = binding.Value != 0 };
                    toggle.CheckedChanged += (sender, e) => binding.Value = toggle.Checked ? 1 : 0;
                    return toggle;
                case SettingKind.Percent:
                    Slider slider = new Slider { Value = binding.Value };
                    slider.ValueChanged += (sender, e) => binding.Value = slider.Value;
                    return slider;
                default:
                    ComboBox comboBox = new ComboBox();
                    comboBox.Items.AddRange(binding.Options);
                    comboBox.SelectedIndex = binding.Value;
                    comboBox.SelectedIndexChanged += (sender, e) => binding.Value = comboBox.SelectedIndex;
                    return comboBox;
            }
        }

        /// <summary>
        /// Lays the lines out for the width and returns their total height; each line is at least
        /// 44 px, as FormTheme's own setting rows are.
        /// </summary>
        internal virtual int LayoutRow(int width)
        {
            int top = 0;
            foreach ((Label title, Label description, Control editor) in lines)
            {
                int editorWidth = FormTheme.GetEditorWidth(editor, width);
                int editorHeight = editor is ToggleSwitch ? 26 : (editor is Slider ? 28 : ((ComboBox) editor).HeaderHeight);
                int labelWidth = Math.Max(120, width - editorWidth - 42);
                int y = top + 10;
                foreach (Label label in new[] { title, description })
                {
                    if (label == null)
                        continue;
                    label.AutoSize = false;
                    label.SetBounds(14, y, labelWidth, FormTheme.MeasureLabelHeight(label, labelWidth));
                    y += label.Height + 2;
                }
                // FormTheme.ApplyTheme gives every control the ink colour and an opaque background,
                // so the description is muted again and the editor shows the row through it.
                if (description != null)
                    description.ForeColor = FormTheme.Muted;
                editor.BackColor = Color.Transparent;
                int height = Math.Max(44, Math.Max(y - top + 8, editorHeight + 16));
                editor.SetBounds(width - 14 - editorWidth, top + (height - editorHeight) / 2, editorWidth, editorHeight);
                top += height;
            }
            return top;
        }
    }
}
