using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Automation;
using LanvaVel.Contracts;
using LanvaVel.Russia.Forms;
using LanvaVel.Russia.Game;
using Xunit;

public class EngineTests
{
    public EngineTests()
    {
        CloudPreferences.Initialize(new Dictionary<string, string>());
    }

    [Fact]
    public void SettingsChangedThroughBindingsSurviveSaveAndLoad()
    {
        var engine = new EngineHost(null);
        engine.GetSettingsPresentation(EngineHost.Cards)[0].Value = 17;
        engine.GetSettingsPresentation(EngineHost.Fishing)[0].Value = 2;
        engine.ApplyFishPreset(Array.IndexOf(RussiaSettings.PresetNames, "None"));
        engine.GetFishPresentation()[0].Checked = true;
        engine.Save();

        RussiaSettings loaded = new EngineHost(null).Settings;
        Assert.Equal(17, loaded.CardsSpeed);
        Assert.Equal(Keys.Tab, loaded.InventoryKey.Key);
        Assert.Equal(new[] { true, false, false, false }, loaded.Fish);
    }

    [Fact]
    public void EachEngineKeepsItsOwnShortcutInTheSharedScope()
    {
        var russia = new EngineHost(null);
        russia.SetShortcut(true, (int)Keys.F7, 2 | 4);
        russia.Save();
        var majestic = new LanvaVel.Majestic.Game.EngineHost(null);
        majestic.SetShortcut(true, (int)Keys.F9, 1);
        majestic.Save();

        var loaded = new EngineHost(null);
        Assert.Equal((int)Keys.F7, loaded.StartKey);
        Assert.Equal(2 | 4, loaded.StartModifiers);
        Assert.Equal((int)Keys.F9, new LanvaVel.Majestic.Game.EngineHost(null).StartKey);
    }

    [Fact]
    public void JobPageHidesItsGuideLinesAndShowsItsRow()
    {
        var engine = new EngineHost(null);
        using (Form page = engine.GetPage(EngineHost.Stains))
        {
            string[] hidden = page.Controls.OfType<Label>().Where(label => !label.Visible).Select(label => label.Text).ToArray();
            Assert.NotEmpty(hidden);
            Assert.Equal(hidden, engine.GetJobGuide(EngineHost.Stains));
            Control flow = page.Controls.OfType<FlowLayoutPanel>().Single();
            Assert.Contains(flow.Controls.Cast<Control>(), row => row.Controls.OfType<FarmSettingsRow>().Any());
        }
    }

    [Fact]
    public async Task StartNeedsAJobAndStopEndsTheRunningJob()
    {
        var engine = new EngineHost(null);
        await engine.StartJobAsync();
        Assert.False(engine.IsRunning);
        Assert.NotNull(engine.LastError);

        engine.SelectJob(EngineHost.Pieces);
        await engine.StartJobAsync();
        CancellationToken token = EngineHost.CurrentCancellationToken;
        Task work = TaskRunner.RunTask(() => token.WaitHandle.WaitOne(10000));
        await engine.StopJobAsync();
        Assert.True(token.IsCancellationRequested);
        Assert.True(work.IsCompleted);
        Assert.False(engine.IsRunning);
    }

    [Fact]
    public async Task AfterCancellationAFailureIsOnlyLogged()
    {
        var engine = new EngineHost(null);
        EngineHost.Main = engine;
        var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        EngineHost.CurrentCancellationToken = cancellation.Token;
        string message = Guid.NewGuid().ToString();
        await TaskRunner.RunTask(() => throw new InvalidOperationException(message));

        Assert.Null(engine.LastError);
        string log = Path.Combine(AppPaths.DataRoot, App.Text.StringTable.LoadString639(), App.Text.StringTable.LoadLogDirectoryName(), App.Text.StringTable.LoadString640());
        Assert.Contains(message, File.ReadAllText(log));
    }

    [Fact]
    public async Task AnAbortIsReportedOnlyWithAMessage()
    {
        var engine = new EngineHost(null);
        EngineHost.Main = engine;
        EngineHost.CurrentCancellationToken = CancellationToken.None;
        await TaskRunner.RunTask(() => throw new EngineHost.JobAbortException());
        Assert.Null(engine.LastError);

        await TaskRunner.RunTask(() => throw new EngineHost.JobAbortException("stop"));
        Assert.Equal("stop", engine.LastError);
    }
}
