/*
 * Builds the Russia settings rows straight from bindings whose getters and setters wrap local
 * variables, so each test can check the effect of editing a control by reading those locals. One
 * test also compares the LayoutRow results of a three-binding row and a one-binding row at the
 * same width. The fishing test checks that applying a preset refreshes the fish checkboxes from
 * their bindings.
 */
using System.Linq;
using System.Windows.Forms;
using LanvaVel.Contracts;
using LanvaVel.Russia.Controls;
using LanvaVel.Russia.Forms;
using Xunit;
using ComboBox = LanvaVel.Russia.Controls.ComboBox;

public class RussiaControlsTests
{
    [Fact]
    public void RowEditorsWriteTheirBindingsAndLayoutGrowsWithThem()
    {
        // The binding lambdas capture these locals, so the later assertions read them directly.
        int speed = 40, enabled = 1, mode = 0;
        SettingRowBinding[] bindings =
        {
            new SettingRowBinding("Speed", "Cards per second", SettingKind.Percent, () => speed, value => speed = value),
            new SettingRowBinding("Enabled", null, SettingKind.Toggle, () => enabled, value => enabled = value),
            new SettingRowBinding("Mode", null, SettingKind.Choice, () => mode, value => mode = value, "Slow", "Fast"),
        };
        var row = new FarmSettingsRow(bindings);
        Assert.Equal(40, row.Controls.OfType<Slider>().Single().Value);
        row.Controls.OfType<Slider>().Single().Value = 75;
        row.Controls.OfType<ToggleSwitch>().Single().Checked = false;
        row.Controls.OfType<ComboBox>().Single().SelectedIndex = 1;
        // Turning the toggle off writes 0, and selecting combo index 1 writes 1.
        Assert.Equal((75, 0, 1), (speed, enabled, mode));
        // At width 600, the row with all three bindings must return more than a row built from the
        // first binding alone.
        Assert.True(row.LayoutRow(600) > new DemorganJobSettingsRow(bindings.Take(1).ToArray()).LayoutRow(600));
    }

    [Fact]
    public void PresetButtonAppliesPresetAndRefreshesFish()
    {
        bool[] wanted = { false, true, false };
        int applied = -1;
        // Each fish binding reads and writes its own slot of wanted, because i comes from Range
        // and is captured per lambda.
        FishChoiceBinding[] fish = Enumerable.Range(0, 3).Select(i => new FishChoiceBinding("Fish " + i, () => wanted[i], value => wanted[i] = value)).ToArray();
        var row = new FishingSettingsRow(new SettingRowBinding[0], fish, new[] { "None", "All" }, preset =>
        {
            applied = preset;
            for (int i = 0; i < wanted.Length; i++)
                wanted[i] = preset == 1;
        });
        // The row is placed in a shown form so its controls have handles before they are clicked.
        using (var host = new Form())
        {
            host.Controls.Add(row);
            host.Show();
            row.Controls.OfType<ComboBox>().Single().SelectedIndex = 1;
            row.Controls.OfType<CommandButton>().Single().PerformClick();
            Assert.Equal(1, applied);
            // Preset 1 set every slot to true, so all boxes must be checked, including the two
            // that started false.
            Assert.All(row.Controls.OfType<ScrollHost>().Single().Content.Controls.OfType<PinkCheckBox>(), box => Assert.True(box.Checked));
        }
    }
}
