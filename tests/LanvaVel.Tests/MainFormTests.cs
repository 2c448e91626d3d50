/*
 * These tests drive a shown MainForm through its own controls and public methods, locating
 * controls anywhere in the tree with All. One follows the path game → job → setting slider → Start
 * and checks that the refusal message matches what ClientAccess.Demand throws. Another checks that
 * a hotkey is ignored while a number is being edited or the configuration is open. The last checks
 * that choosing another game disposes the old page and replaces the engine.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using App;
using Fonts;
using LanvaVel.Contracts;
using Layouts;
using Xunit;

public class MainFormTests
{
    private static T[] All<T>(Control root) where T : Control
    {
        // The search is depth-first, listing each match before its descendants, and it includes
        // nested Forms because they are Controls too.
        return root.Controls.Cast<Control>().SelectMany(child => (child is T found ? new[] { found } : new T[0]).Concat(All<T>(child))).ToArray();
    }

    [Fact]
    public void ChoosesGameAndJobChangesSettingAndShowsRefusedStart()
    {
        using (var form = new MainForm())
        {
            form.Show();
            All<ServerButton>(form).Single(button => button.Text == StringTable.CachedText9()).PerformClick();
            // Picks the first job that has at least one Percent setting, so the slider step below
            // has something to change.
            string job = form.Engine.Jobs.First(name => form.Engine.GetSettingsPresentation(name).Any(binding => binding.Kind == SettingKind.Percent));
            All<NavItem>(form).Single(item => item.JobId == job).PerformClick();
            Assert.Equal(job, form.Engine.SelectedJob);
            Assert.NotEmpty(All<Form>(form));
            All<NavItem>(form).Single(item => item.JobId == null).PerformClick();
            var setting = form.Engine.GetSettingsPresentation(job).First(binding => binding.Kind == SettingKind.Percent);
            var row = All<SettingRow>(form).First(candidate => All<Label>(candidate).Any(label => label.Text == setting.Title));
            // value % 100 + 1 always differs from the current value and stays within 1–100; for
            // example 40 becomes 41 and 100 becomes 1.
            All<PercentSlider>(row).Single().Value = setting.Value % 100 + 1;
            // Re-reading the binding shows that the slider wrote its value through to the engine.
            Assert.Equal(All<PercentSlider>(row).Single().Value, setting.Value);
            All<NavItem>(form).Single(item => item.JobId == job).PerformClick();
            All<ActionButton>(form).Single(button => button.Text == "Start").PerformClick();
            // Demand is called here only to obtain the expected refusal text for comparison.
            var refusal = Assert.ThrowsAny<Exception>(() => ClientAccess.Demand(StringTable.CachedText9()));
            var message = All<MessageButton>(form).Single();
            Assert.True(message.Visible);
            Assert.Equal(refusal.Message, message.Text);
        }
    }

    [Fact]
    public void HotKeyIsIgnoredWhileANumberIsTypedOrTheConfigurationIsOpen()
    {
        using (var form = new MainForm())
        {
            form.Show();
            form.ChooseGame(StringTable.CachedText9());
            var message = All<MessageButton>(form).Single();
            // The numeric-editing flag is global to Theme, so finally resets it even if
            // HandleHotKey throws.
            Theme.SetNumericEditing(true);
            try
            {
                form.HandleHotKey(1);
            }
            finally
            {
                Theme.SetNumericEditing(false);
            }
            form.ShowConfiguration();
            form.HandleHotKey(1);
            // Neither the earlier numeric edit nor the open configuration may let the hotkey show
            // a message.
            Assert.False(message.Visible);
            form.ChooseJob(form.Engine.Jobs[0]);
            form.HandleHotKey(1);
            // Once a job is chosen, the same hotkey does show the message.
            Assert.True(message.Visible);
        }
    }

    [Fact]
    public void ChangingTheGameReplacesTheEngineAndItsPage()
    {
        using (var form = new MainForm())
        {
            form.Show();
            form.ChooseGame(StringTable.CachedText9());
            var page = All<Form>(form).Single();
            form.ChooseGame(StringTable.CachedText8());
            // The page built for the previous game is disposed rather than kept.
            Assert.True(page.IsDisposed);
            Assert.Equal(StringTable.CachedText8(), form.Engine.Id);
        }
    }
}
