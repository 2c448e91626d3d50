/*
 * Hosts the game-choice screen and the per-game workspace in one borderless window. Choosing a
 * server builds an Engine, fills the left list with its jobs plus a Configuration item, and shows
 * the chosen job's page above its guide. The Start and Stop buttons and the global shortcuts go
 * through RunAsync, which puts any thrown message in the bottom bar. A one-second timer also shows
 * the engine's LastError and runs the licence check when one is due. Each settings editor writes
 * into the engine and then calls SaveChanges, and shortcuts are registered again after every
 * change to the handle, the engine, the panel's visibility or the keys.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Fonts;
using Layouts;
using LanvaVel.Contracts;

namespace App
{
    /// <summary>
    /// The main window. Home chooses a game; the game's engine then lists its jobs, shows the
    /// chosen job's page and guide, starts and stops it, and edits the settings.
    /// </summary>
    internal sealed class MainForm : BaseForm
    {
        /// <summary>
        /// WM_HOTKEY carries in WParam the id that was given to RegisterHotKey, so ids 1 and 2 tell
        /// a start shortcut from a stop shortcut.
        /// </summary>
        private const int WmHotKey = 0x0312, StartHotKey = 1, StopHotKey = 2;
        /// <summary>
        /// ChooseGame uses RussiaAccent for the CachedText9 id and MajesticAccent for any other id.
        /// </summary>
        private static readonly Color MajesticAccent = Color.FromArgb(232, 170, 76), RussiaAccent = Color.FromArgb(222, 96, 96);
        // Index 0 is no shortcut; 1..12 are F1..F12.
        private static readonly string[] FunctionKeys = new[] { "None" }.Concat(Enumerable.Range(1, 12).Select(number => "F" + number)).ToArray();
        // The index is the RegisterHotKey modifier set: MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4.
        private static readonly string[] ModifierSets = Enumerable.Range(0, 8).Select(set => set == 0 ? "No modifier" : string.Join("+", new[] { (set & 2) != 0 ? "Ctrl" : null, (set & 1) != 0 ? "Alt" : null, (set & 4) != 0 ? "Shift" : null }.Where(name => name != null))).ToArray();

        /// <summary>
        /// Shortcuts belong to this window's handle, and their WM_HOTKEY messages arrive in
        /// WndProc.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr window, int id, int modifiers, int key);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr window, int id);

        /// <summary>
        /// Holds the two server buttons; it is hidden while a game is open.
        /// </summary>
        private readonly HomeBackdrop _home = new HomeBackdrop { Dock = DockStyle.Fill };
        /// <summary>
        /// Stays hidden until a game is chosen; RegisterHotKeys registers nothing while it is
        /// hidden.
        /// </summary>
        private readonly TintedPanel _game = new TintedPanel { Dock = DockStyle.Fill, Visible = false };
        private readonly FilledPanel _jobs = new FilledPanel { Dock = DockStyle.Left, Width = 210 };
        private readonly ScrollablePanel _content = new ScrollablePanel { Dock = DockStyle.Fill };
        /// <summary>
        /// Sits in the bottom bar to the right of the Start and Stop buttons, which end at x 294.
        /// </summary>
        private readonly MessageButton _message = new MessageButton { Bounds = new Rectangle(310, 12, 420, 38), Visible = false, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label _licence = LegacyTheme.CreateLabel("", 9, false, true);
        /// <summary>
        /// Each one-second tick runs TickAsync.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Null before the first game is chosen and after CloseEngine.
        /// </summary>
        private Engine _engine;
        /// <summary>
        /// Set while a licence check is awaited, so later ticks don't start a second check.
        /// </summary>
        private bool _checking;

        /// <summary>
        /// Null until a game is chosen.
        /// </summary>
        internal Engine Engine => _engine;

        internal MainForm()
        {
            Text = "LanvaVel";
            ClientSize = new Size(1040, 680);
            StartPosition = FormStartPosition.CenterScreen;
            var top = new TintedPanel { Dock = DockStyle.Top, Height = 64 };
            // Docking runs from the last control added, so the filling control comes first. The
            // panels are sized before their children are placed, so anchors keep those places.
            Canvas.Controls.AddRange(new Control[] { _game, _home, top });
            var logo = new LogoButton("App.HomeLogo.png") { Bounds = new Rectangle(14, 12, 132, 40) };
            logo.Click += delegate { GoHome(); };
            var title = LegacyTheme.CreateLabel("LanvaVel " + AppInfo.Version, 13, true);
            title.Location = new Point(158, 20);
            _licence.Location = new Point(330, 24);
            var signOut = new ActionButton { Text = "Sign out", Bounds = new Rectangle(ClientSize.Width - 250, 13, 120, 38), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            signOut.Click += async delegate { await SignOutAsync(); };
            var close = new ActionButton { Text = "Close", Bounds = new Rectangle(ClientSize.Width - 122, 13, 108, 38), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            close.Click += delegate { Close(); };
            top.Controls.AddRange(new Control[] { logo, title, _licence, signOut, close });
            // The first button goes 320 px left of the centre and the second 20 px right of it.
            // With a home width of 1040 they start at x 200 and 540, which leaves a 40 px gap
            // between the 300 px buttons.
            foreach (var id in new[] { StringTable.CachedText8(), StringTable.CachedText9() })
            {
                // Anchored to no edge, each button keeps its place relative to the middle.
                var server = new ServerButton { Text = id, Size = new Size(300, 130), Anchor = AnchorStyles.None, Font = Theme.CreateFont(14, true, StringTable.CachedText7()) };
                server.Location = new Point(_home.Width / 2 + (_home.Controls.Count == 0 ? -320 : 20), _home.Height / 2 - 65);
                // Each pass of the loop captures its own id, so each button opens its own game.
                server.Click += delegate { ChooseGame(id); };
                _home.Controls.Add(server);
            }
            var bar = new TintedPanel { Dock = DockStyle.Bottom, Height = 62 };
            var start = new ActionButton { Text = "Start", Primary = true, Bounds = new Rectangle(22, 12, 130, 38) };
            // The engine is read at click time; the bar only shows inside the game panel, which is
            // visible only once an engine exists.
            start.Click += async delegate { await RunAsync(() => _engine.StartAsync()); };
            var stop = new ActionButton { Text = "Stop", Bounds = new Rectangle(164, 12, 130, 38) };
            stop.Click += async delegate { await RunAsync(() => _engine.StopAsync()); };
            // Clearing hides the message; the timer shows the engine's next error.
            _message.Click += delegate { _engine?.ClearError(); _message.Visible = false; };
            bar.Controls.AddRange(new Control[] { start, stop, _message });
            _game.Controls.AddRange(new Control[] { _content, _jobs, bar });
            // The handler awaits TickAsync, so ticks keep coming while a check is pending;
            // _checking keeps them from overlapping.
            _timer.Tick += async delegate { await TickAsync(); };
            // Shows the licence state at once, before the first tick.
            ShowLicence();
        }

        /// <summary>
        /// Disposes any previous engine before building the next one, so only one engine is alive
        /// at a time.
        /// </summary>
        internal void ChooseGame(string id)
        {
            CloseEngine();
            Theme.SetAccent(id == StringTable.CachedText9() ? RussiaAccent : MajesticAccent);
            _engine = new Engine(id, this);
            // The controls read the accent as they paint.
            Invalidate(true);
            // Changing ShowInTaskbar recreates the handle; OnHandleCreated then registers the
            // shortcuts again.
            ShowInTaskbar = !_engine.HideTaskbar;
            // Copies the controls first, because disposing a child removes it from the collection
            // being walked.
            foreach (var item in _jobs.Controls.Cast<Control>().ToArray())
                item.Dispose();
            // A NavItem with a null JobId stands for the configuration item.
            var items = _engine.Jobs.Select(job => new NavItem(job, job, null)).Append(new NavItem(null, "Configuration", null)).ToArray();
            for (int index = 0; index < items.Length; index++)
            {
                var item = items[index];
                // The configuration item sits apart, below the jobs.
                item.Bounds = new Rectangle(12, 16 + index * 44 + (item.JobId == null ? 16 : 0), _jobs.Width - 24, 38);
                item.Click += delegate { if (item.JobId == null) ShowConfiguration(); else ChooseJob(item.JobId); };
                _jobs.Controls.Add(item);
            }
            _home.Visible = false;
            _game.Visible = true;
            _engine.SetActive(true);
            // Runs after _game is made visible, because RegisterHotKeys registers nothing while
            // the panel is hidden.
            RegisterHotKeys();
            // The engine's last selected job is kept if it is still listed; otherwise the first
            // job is shown.
            if (_engine.Jobs.Count > 0)
                ChooseJob(_engine.Jobs.Contains(_engine.SelectedJob) ? _engine.SelectedJob : _engine.Jobs[0]);
            else
                ShowConfiguration();
        }

        internal void ChooseJob(string job)
        {
            // Closes the configuration first, because HandleHotKey ignores shortcuts while it is
            // open.
            SetConfigurationOpen(false);
            _engine.SelectJob(job);
            Highlight(item => item.JobId == job);
            var page = _engine.GetPage(job);
            // A form must stop being top-level before WinForms lets it be added to another
            // control.
            page.TopLevel = false;
            page.FormBorderStyle = FormBorderStyle.None;
            page.Visible = true;
            // The guide's lines are joined by newlines and measured once against the window's
            // current size.
            var guide = new GuideView(string.Join(Environment.NewLine, _engine.GetJobGuide(job)), _engine.GetJobGuideImage(job), ClientSize);
            ShowContent(page, guide);
        }

        internal void ShowConfiguration()
        {
            var rows = new List<Control>();
            // Only the Russia engine presents job settings.
            if (_engine.Id == StringTable.CachedText9() && _engine.SelectedJob != null)
            {
                foreach (var binding in _engine.GetSettingsPresentation(_engine.SelectedJob))
                    rows.Add(new SettingRow(binding.Title, binding.Description, Editor(binding)));
                if (_engine.SelectedJob == LanvaVel.Russia.Game.EngineHost.Fishing)
                {
                    foreach (var fish in _engine.GetFishPresentation())
                        rows.Add(new SettingRow(fish.Title, null, Toggle(fish.Checked, on => fish.Checked = on)));
                    // A preset changes the fish choices, so the rows are built again after the menu closes.
                    rows.Add(new SettingRow("Fish preset", null, Choice(LanvaVel.Russia.Game.RussiaSettings.PresetNames, 0, preset => { _engine.ApplyFishPreset(preset); BeginInvoke((Action)ShowConfiguration); })));
                }
            }
            // The current mute state is passed back unchanged, so only the taskbar setting
            // changes; ShowInTaskbar follows at once.
            rows.Add(new SettingRow("Hide from the taskbar", null, Toggle(_engine.HideTaskbar, on => { _engine.ApplyApplicationSettings(on, _engine.SoundMuted); ShowInTaskbar = !on; })));
            // Passes the current taskbar setting back unchanged, so only the mute setting changes.
            rows.Add(new SettingRow("Mute sounds", null, Toggle(_engine.SoundMuted, on => _engine.ApplyApplicationSettings(_engine.HideTaskbar, on))));
            rows.Add(Shortcut(true));
            rows.Add(Shortcut(false));
            // Replacing the content disposes the previous stack, including any job page in it.
            ShowContent(rows.ToArray());
            Highlight(item => item.JobId == null);
            // Marks the configuration open only after its rows are built.
            SetConfigurationOpen(true);
        }

        /// <summary>
        /// Starts (id 1) or stops (id 2) the selected job, as WM_HOTKEY asks.
        /// </summary>
        internal Task HandleHotKey(int id)
        {
            // A number being typed or the configuration being edited keeps the shortcuts off.
            if (_engine == null || Theme.NumericEditing || _engine.IsConfigurationOpen)
                return Task.CompletedTask;
            // Id 1 starts the job; any other id stops it.
            return RunAsync(id == StartHotKey ? (Func<Task>)_engine.StartAsync : _engine.StopAsync);
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WmHotKey)
                _ = HandleHotKey(message.WParam.ToInt32());
            base.WndProc(ref message);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // ShowInTaskbar recreates the handle, and the shortcuts belong to the old one.
            RegisterHotKeys();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The timer starts only once the window is shown, so the first licence check runs
            // about a second later.
            Program.SignalReady();
            _timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            CloseEngine();
            // With _engine now null, this only unregisters both shortcuts.
            RegisterHotKeys();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Hides the engine's panel but keeps the engine; it is disposed only when another game is
        /// chosen or the form closes.
        /// </summary>
        private void GoHome()
        {
            if (_engine == null)
                return;
            SetConfigurationOpen(false);
            _engine.SetActive(false);
            _game.Visible = false;
            _home.Visible = true;
            // The game panel is now hidden, so this only unregisters the shortcuts.
            RegisterHotKeys();
        }

        private void CloseEngine()
        {
            if (_engine == null)
                return;
            SetConfigurationOpen(false);
            // Empties the content, disposing the page the engine built, before the engine itself
            // is disposed.
            ShowContent();
            _engine.Dispose();
            _engine = null;
        }

        private void SetConfigurationOpen(bool open)
        {
            // Only the CachedText9 engine tracks whether its configuration is open; the state is
            // set only when it differs.
            if (_engine != null && _engine.Id == StringTable.CachedText9() && _engine.IsConfigurationOpen != open)
                _engine.SetConfigurationOpen(open);
        }

        private void Highlight(Func<NavItem, bool> selected)
        {
            // Casts every child to NavItem; ChooseGame fills _jobs with nothing else.
            foreach (NavItem item in _jobs.Controls)
            {
                item.Selected = selected(item);
                item.Invalidate();
            }
        }

        private void ShowContent(params Control[] parts)
        {
            // SetContent disposes the shown stack, and with it the page GetPage built for it.
            var stack = new TintedPanel { Height = parts.Sum(part => part.Height) };
            // Docked to the top, the last control added goes highest.
            foreach (var part in Enumerable.Reverse(parts))
            {
                // Adding the parts in reverse puts parts[0] at the top.
                part.Dock = DockStyle.Top;
                stack.Controls.Add(part);
            }
            _content.SetContent(stack);
        }

        private Control Editor(SettingRowBinding binding)
        {
            // A toggle stores 1 or 0, and a choice stores the chosen index.
            if (binding.Kind == SettingKind.Toggle)
                return Toggle(binding.Value != 0, on => binding.Value = on ? 1 : 0);
            if (binding.Kind == SettingKind.Choice)
                return Choice(binding.Options, binding.Value, index => binding.Value = index);
            // Any other kind gets a percent slider, which saves on every change.
            var slider = new PercentSlider { Value = binding.Value };
            slider.Changed += value => { binding.Value = value; SaveChanges(); };
            return slider;
        }

        private Control Toggle(bool value, Action<bool> apply)
        {
            var toggle = new SettingCheckBox { Checked = value };
            // The change is applied before saving, so the saved state includes it.
            toggle.CheckedChanged += delegate { apply(toggle.Checked); SaveChanges(); };
            return toggle;
        }

        private Control Choice(string[] options, int index, Action<int> apply)
        {
            var choice = new ComboSelector(options) { SelectedIndex = index };
            choice.Changed += value => { apply(value); SaveChanges(); };
            return choice;
        }

        private SettingRow Shortcut(bool start)
        {
            // A key of 0 means no shortcut.
            int key = start ? _engine.StartKey : _engine.StopKey, modifiers = start ? _engine.StartModifiers : _engine.StopModifiers;
            // Keys.F1 is 112, so a stored 114 shows as index 114 - 112 + 1 = 3 (F3), and index 3
            // stores back 112 + 3 - 1 = 114. The current modifiers are read at change time.
            var keys = Choice(FunctionKeys, key == 0 ? 0 : key - (int)Keys.F1 + 1, index => _engine.SetShortcut(start, index == 0 ? 0 : (int)Keys.F1 + index - 1, start ? _engine.StartModifiers : _engine.StopModifiers));
            // Masking with 7 keeps the index within the eight modifier sets; the key is read at
            // change time, so the key choice is kept.
            var sets = Choice(ModifierSets, modifiers & 7, set => _engine.SetShortcut(start, start ? _engine.StartKey : _engine.StopKey, set));
            return new SettingRow(start ? "Start shortcut" : "Stop shortcut", null, sets, keys);
        }

        private async void SaveChanges()
        {
            // The new shortcuts take effect before the save, so they apply even if the save
            // throws.
            RegisterHotKeys();
            try
            {
                _engine.Save();
                await PreferenceSync.PushPendingAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Without a session the push fails; the change stays saved and pending.
                Program.LogException(ex);
            }
        }

        private void RegisterHotKeys()
        {
            // Reading Handle would create the window; until it is created, OnHandleCreated does
            // this work instead.
            if (!IsHandleCreated)
                return;
            // Both ids are dropped first, so a changed or cleared key doesn't leave the old
            // combination active.
            UnregisterHotKey(Handle, StartHotKey);
            UnregisterHotKey(Handle, StopHotKey);
            if (_engine == null || !_game.Visible)
                return;
            if (_engine.StartKey != 0)
                RegisterHotKey(Handle, StartHotKey, _engine.StartModifiers, _engine.StartKey);
            if (_engine.StopKey != 0)
                RegisterHotKey(Handle, StopHotKey, _engine.StopModifiers, _engine.StopKey);
        }

        /// <summary>
        /// The message stays in the bottom bar until it is clicked.
        /// </summary>
        private async Task RunAsync(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                _message.Text = ex.Message;
                _message.Visible = true;
            }
        }

        private async Task TickAsync()
        {
            // Runs every second, so an uncleared engine error keeps coming back after the message
            // is hidden.
            var error = _engine?.LastError;
            if (!string.IsNullOrEmpty(error))
            {
                _message.Text = error;
                _message.Visible = true;
            }
            if (_checking || !LicenseManager.Current.NeedsCheck)
                return;
            _checking = true;
            try
            {
                await LicenseManager.Current.CheckAsync(CancellationToken.None);
            }
            catch (Exception)
            {
                // FailureReason tells why.
            }
            // Reset after success or failure alike, so the next due check can run.
            _checking = false;
            // The form may have closed while the check was awaited.
            if (!IsDisposed)
                ShowLicence();
        }

        private void ShowLicence()
        {
            var current = LicenseManager.Current;
            // A non-empty failure reason takes the place of the expiry date.
            _licence.Text = current.FailureReason.Length > 0 ? current.FailureReason : "Subscription until " + current.SubscriptionExpires.LocalDateTime.ToShortDateString();
        }

        private async Task SignOutAsync()
        {
            // Stopping the timer keeps a licence check from running during sign-out.
            _timer.Stop();
            try
            {
                await LicenseManager.Current.SignOutAsync();
            }
            catch (Exception ex)
            {
                Program.LogException(ex);
            }
            // The window closes even if sign-out threw.
            Close();
        }

        /// <summary>
        /// The job's guide: its lines and picture, laid out once for the window's size.
        /// </summary>
        private sealed class GuideView : Control
        {
            /// <summary>
            /// Owned by this view and disposed with it.
            /// </summary>
            private readonly GuideContent _guide = new GuideContent();

            internal GuideView(string text, Image image, Size owner)
            {
                DoubleBuffered = true;
                Font = Theme.CreateFont(9.5f, false, StringTable.CachedText7());
                _guide.SetContent(text, image);
                // The height is fixed here; later window resizes don't measure the guide again.
                Height = _guide.Measure(Font, owner).Height;
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                // Paints the backdrop and the surrounding tints, so the guide blends into the
                // panel behind it.
                TintPainter.PaintWithTints(this, e.Graphics);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                _guide.Draw(e.Graphics, Font, Theme.Muted);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    _guide.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
