using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanvaVel.Contracts;
using LanvaVel.Russia.Controls;
using ComboBox = LanvaVel.Russia.Controls.ComboBox;

namespace LanvaVel.Russia.Forms
{
    /// <summary>
    /// The fishing job's settings: its setting lines, a check box per fish (scrolling when they
    /// don't fit) and a preset choice whose button applies the preset to the fish.
    /// </summary>
    internal class FishingSettingsRow : JobSettingsRow
    {
        private const int FishHeight = 28;
        private readonly PinkCheckBox[] fishBoxes;
        private readonly Panel fishPanel = new Panel();
        private readonly ScrollHost fishHost;
        private readonly ComboBox presetBox = new ComboBox();
        private readonly CommandButton applyButton = new CommandButton { Text = "Apply" };

        internal FishingSettingsRow(IReadOnlyList<SettingRowBinding> bindings, IReadOnlyList<FishChoiceBinding> fish, string[] presets, Action<int> applyPreset) : base(bindings)
        {
            fishBoxes = fish.Select(choice =>
            {
                PinkCheckBox box = new PinkCheckBox { Text = choice.Title, Checked = choice.Checked };
                box.CheckedChanged += (sender, e) => choice.Checked = box.Checked;
                return box;
            }).ToArray();
            fishPanel.Controls.AddRange(fishBoxes);
            fishHost = new ScrollHost(fishPanel);
            presetBox.Items.AddRange(presets);
            presetBox.SelectedIndex = presets.Length > 0 ? 0 : -1;
            applyButton.Click += (sender, e) =>
            {
                if (presetBox.SelectedIndex < 0)
                    return;
                applyPreset(presetBox.SelectedIndex);
                for (int i = 0; i < fishBoxes.Length; i++)
                    fishBoxes[i].Checked = fish[i].Checked;
            };
            Controls.Add(fishHost);
            Controls.Add(presetBox);
            Controls.Add(applyButton);
        }

        internal override int LayoutRow(int width)
        {
            int top = base.LayoutRow(width);
            // Fish take columns at least 180 px wide; beyond five lines the list scrolls.
            int listWidth = width - 28 - fishHost.ScrollBar.Width;
            int columns = Math.Max(1, listWidth / 180);
            int columnWidth = listWidth / columns;
            for (int i = 0; i < fishBoxes.Length; i++)
                fishBoxes[i].SetBounds(i % columns * columnWidth, i / columns * FishHeight, columnWidth - 8, FishHeight - 4);
            fishPanel.Size = new Size(listWidth, (fishBoxes.Length + columns - 1) / columns * FishHeight);
            fishHost.SetBounds(14, top + 8, width - 28, Math.Min(fishPanel.Height, 5 * FishHeight));
            top = fishHost.Bottom + 8;
            presetBox.SetBounds(14, top, Math.Min(220, width * 33 / 100), presetBox.HeaderHeight);
            applyButton.SetBounds(presetBox.Right + 14, top, applyButton.PreferredSize.Width, presetBox.HeaderHeight);
            return presetBox.Bottom + 8;
        }
    }
}
