using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using Automation;
using LanvaVel.Contracts;
using LanvaVel.Russia.Forms;
using Newtonsoft.Json.Linq;

namespace LanvaVel.Russia.Game
{
    /// <summary>
    /// The Russia engine: runs one job at a time on TaskRunner and presents the jobs' settings,
    /// pages and guides.
    /// </summary>
    internal sealed class EngineHost : EngineState, ISettingsPresentation, IJobGuideMedia
    {
        internal const string Cards = "Cards", Stains = "Stains", Pieces = "Pieces", Fishing = "Fishing";

        private static readonly string[] JobNames = { Cards, Stains, Pieces, Fishing };

        private static readonly Keys[] InventoryKeys = { Keys.None, Keys.I, Keys.Tab };

        private static readonly Dictionary<string, string[]> Guides = new Dictionary<string, string[]>
        {
            { Cards, new[] { "Open the card game and keep the whole board in view.", "The job turns the cards and matches the pairs it has seen.", "A higher speed waits less between turns." } },
            { Stains, new[] { "Open the stain game and keep the whole board in view.", "The job finds the stains and wipes them one by one.", "A higher speed waits less between moves." } },
            { Pieces, new[] { "Open the pieces game and keep the whole board in view.", "The job finds each piece and moves it into place." } },
            { Fishing, new[] { "Stand at the water with a rod and bait in the inventory.", "Tick the fish the job should keep.", "Leave the inventory key on Auto to let the job try I and Tab." } },
        };

        private CancellationTokenSource _cancellation;
        private Task _finished = Task.CompletedTask;

        /// <summary>
        /// The engine whose job runs now (or ran last); TaskRunner reports failures to it.
        /// </summary>
        internal static EngineHost Main { get; set; }

        /// <summary>
        /// The running (or last) job's token; after cancellation TaskRunner only logs failures.
        /// </summary>
        internal static CancellationToken CurrentCancellationToken { get; set; }

        internal RussiaSettings Settings { get; }

        internal EngineHost(Form owner) : base(Fonts.StringTable.CachedText9())
        {
            Settings = ReadPart("Automation")?.ToObject<RussiaSettings>() ?? new RussiaSettings();
        }

        public override IReadOnlyList<string> Jobs => JobNames;

        public override void Save()
        {
            base.Save();
            WritePart("Automation", JObject.FromObject(Settings));
        }

        /// <summary>
        /// Starts the selected job and returns once it runs; IsRunning stays true until it ends.
        /// </summary>
        public override Task StartJobAsync()
        {
            if (IsRunning || SelectedJob == null)
                return base.StartJobAsync();
            string job = SelectedJob;
            LastError = null;
            _cancellation = new CancellationTokenSource();
            CancellationToken token = _cancellation.Token;
            CurrentCancellationToken = token;
            Main = this;
            IsRunning = true;
            _finished = TaskRunner.RunTask(() => RussiaJobs.Run(job, this, token)).ContinueWith(run =>
            {
                // A job that failed has reported its error by now, so LastError picks the sound.
                TaskRunner.RunCleanup();
                IsRunning = false;
                PlayEndSound(LastError != null);
            }, TaskScheduler.Default);
            return Task.CompletedTask;
        }

        public override async Task StopJobAsync()
        {
            _cancellation?.Cancel();
            TaskRunner.RunCleanup();
            // ConfigureAwait(false) lets DisposeEngine wait on the UI thread without a deadlock.
            await TaskRunner.WaitUntilIdle().ConfigureAwait(false);
            await _finished.ConfigureAwait(false);
        }

        public override void DisposeEngine()
        {
            StopJobAsync().Wait();
            _cancellation?.Dispose();
        }

        /// <summary>
        /// Keeps the message for the user, logs the failure and stops the job.
        /// </summary>
        internal void ReportError(Exception exception)
        {
            LastError = exception.Message;
            ErrorLogger.LogException(exception);
            _cancellation?.Cancel();
        }

        public IReadOnlyList<SettingRowBinding> GetSettingsPresentation(string tab)
        {
            switch (tab)
            {
                case Cards:
                    return new[] { new SettingRowBinding("Speed", "Higher turns the cards faster.", SettingKind.Percent, () => Settings.CardsSpeed, value => Settings.CardsSpeed = value) };
                case Stains:
                    return new[] { new SettingRowBinding("Speed", "Higher wipes the stains faster.", SettingKind.Percent, () => Settings.StainsSpeed, value => Settings.StainsSpeed = value) };
                case Pieces:
                    return Array.Empty<SettingRowBinding>();
                case Fishing:
                    return new[] { new SettingRowBinding("Inventory key", "The key that opens the inventory; Auto tries I and Tab.", SettingKind.Choice, () => Array.IndexOf(InventoryKeys, Settings.InventoryKey.Key), value => Settings.InventoryKey.Key = InventoryKeys[value], "Auto", "I", "Tab") };
                default:
                    throw new ArgumentException("Unknown job " + tab, nameof(tab));
            }
        }

        public IReadOnlyList<FishChoiceBinding> GetFishPresentation()
        {
            return RussiaSettings.FishNames.Select((name, index) => new FishChoiceBinding(name, () => Settings.Fish[index], value => Settings.Fish[index] = value)).ToArray();
        }

        public void ApplyFishPreset(int preset)
        {
            Settings.Fish = (bool[])RussiaSettings.Presets[preset].Clone();
        }

        public void SetConfigurationOpen(bool value) => IsConfigurationOpen = value;

        /// <summary>
        /// Builds a job's page from its setting bindings, with its guide lines as labels that
        /// ArrangePage hides and keeps as the page's guides, or the info page.
        /// </summary>
        public override Form GetPage(string name)
        {
            PageForm page = new PageForm { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Name = name };
            if (name == App.Text.StringTable.InfoPageName())
            {
                foreach (string line in new[] { "Jobs: " + string.Join(", ", JobNames), "Game window: " + GameDisplayPolicy.SupportedSizes })
                {
                    Panel item = new Panel();
                    item.Controls.Add(new Label { Text = line });
                    page.Controls.Add(item);
                }
            }
            else
            {
                IReadOnlyList<SettingRowBinding> bindings = GetSettingsPresentation(name);
                // A job without settings gets no row, so its page shows no settings header.
                Control row = name == Cards ? new DemorganJobSettingsRow(bindings)
                    : name == Fishing ? new FishingSettingsRow(bindings, GetFishPresentation(), RussiaSettings.PresetNames, ApplyFishPreset)
                    : bindings.Count != 0 ? new FarmSettingsRow(bindings) : null;
                if (row != null)
                    page.Controls.Add(row);
                foreach (string line in Guides[name])
                    page.Controls.Add(new Label { Text = line });
            }
            FormTheme.ArrangePage(page);
            return page;
        }

        public override string[] GetJobGuide(string job)
        {
            using (Form page = GetPage(job))
                return FormTheme.GetJobGuides(page);
        }

        public Image GetJobGuideImage(string job)
        {
            if (!JobNames.Contains(job))
                throw new ArgumentException("Unknown job " + job, nameof(job));
            // The image is copied, so the file is not kept open.
            using (Image image = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Guides", job + ".png")))
                return new Bitmap(image);
        }

        /// <summary>
        /// Ends a job. With a message it is reported while the job runs; without one it only
        /// unwinds the job. It is not an OperationCanceledException, so TaskRunner tells it apart.
        /// </summary>
        internal sealed class JobAbortException : Exception
        {
            internal JobAbortException()
            {
            }

            internal JobAbortException(string message) : base(message)
            {
                HasMessage = true;
            }

            internal bool HasMessage { get; }
        }
    }
}
