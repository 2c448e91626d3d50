/*
 * Runs license activation in a fixed-size themed window with a key box, a status label and
 * continue and exit buttons. When first shown, it initializes the license manager, and if a
 * session already exists it activates at once without a key. Otherwise the user types a key and
 * presses continue. Activation confirms the key or checks the session, saves, pulls preferences
 * with a 30 second limit, saves again and closes with OK. A shared busy flag blocks re-entry and
 * disables input, and a shared cancellation source, cancelled on closing, stops pending work.
 */
namespace App;

using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Fonts;

internal sealed class ActivationForm : BaseForm
{
    private readonly TextBox _key;

    private readonly Label _message;

    private readonly ActionButton _continue;

    /// <summary>
    /// Cancelled by FormClosing; the license and sync calls take its token, and handlers check it
    /// after awaits so a closed form is left alone.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    /// <summary>
    /// Set only through OnBusy; ActivateAsync returns at once while it is true, so a second click
    /// or Enter cannot start overlapping activations.
    /// </summary>
    private bool _busy;

    internal ActivationForm()
    {
        Theme.SetAccent(Theme.BaseAccent);
        Text = StringTable.CachedText122();
        Resizable = false;
        ClientSize = new Size(560, 340);
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = LegacyTheme.Canvas;
        ForeColor = LegacyTheme.Text;
        Font = LegacyTheme.Font(10);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Canvas.Controls.Add(LogoFactory.CreateLogo(new Rectangle(28, 14, 56, 52)));
        Label title = LegacyTheme.CreateLabel(StringTable.CachedText123(), 26, true, false);
        title.Font = LegacyTheme.Font(28);
        title.Location = new Point(28 + 70, 18);
        Label message = LegacyTheme.CreateLabel(StringTable.CachedText124(), 10, false, true);
        message.Location = new Point(30, 72);
        _key = new TextBox { Bounds = new Rectangle(30, 112, 500, 30), Font = LegacyTheme.Font(12), BackColor = LegacyTheme.Card, ForeColor = LegacyTheme.Text, BorderStyle = BorderStyle.None, MaxLength = 100, UseSystemPasswordChar = true };
        _message = LegacyTheme.CreateLabel(StringTable.CachedText125(), 10, false, true);
        _message.AutoSize = false;
        _message.Bounds = new Rectangle(30, 155, 500, 85);
        _continue = new ActionButton { Text = StringTable.CachedText126(), Primary = true, Bounds = new Rectangle(30, 252, 220, 34) };
        // Recomputes the continue caption as the key is edited, because an empty key with a
        // session picks a different caption; skipped while busy so the busy caption stays.
        _key.TextChanged += delegate { if (!_busy) OnBusy(false); };
        ActionButton exit = new() { Text = StringTable.CachedText120(), Bounds = new Rectangle(374, 252, 156, 34) };
        exit.Click += delegate { Close(); };
        _continue.Click += async delegate { await ActivateAsync(); };
        AcceptButton = _continue;
        Canvas.Controls.AddRange([title, message, _key, _message, _continue, exit]);
        // Moves every control whose top is at least 14 down by 34 pixels, for example the key box
        // from 112 to 146.
        foreach (Control control in Canvas.Controls.Cast<Control>().Where(control => control.Top >= 14).ToArray())
            control.Top += 34;
        Shown += async delegate
        {
            WindowMessenger.Attach(Handle);
            LegacyTheme.Center(this);
            OnBusy(true);
            try
            {
                await LicenseManager.Current.InitializeAsync();
            }
            catch (Exception exception)
            {
                // On failure the error text is shown and input re-enabled, so a key can still be
                // entered.
                if (!IsDisposed) _message.Text = exception.Message;
                OnBusy(false);
                return;
            }
            // Stops if the window closed while initialization was awaited.
            if (IsDisposed || _cancellation.IsCancellationRequested) return;
            OnBusy(false);
            if (LicenseManager.Current.HasSession)
            {
                await ActivateAsync();
                return;
            }
            _message.Text = StringTable.CachedText330();
        };
        FormClosing += delegate { _cancellation.Cancel(); };
    }

    private void OnBusy(bool busy)
    {
        _busy = busy;
        if (IsDisposed) return;
        _continue.Enabled = _key.Enabled = !busy;
        // Uses the busy caption while busy, a separate caption when a session exists and no key is
        // typed, and the normal caption otherwise.
        _continue.Text = busy ? StringTable.CachedText128() : LicenseManager.Current.HasSession && _key.TextLength == 0 ? StringTable.CachedText127() : StringTable.CachedText126();
    }

    private async Task ActivateAsync()
    {
        if (_busy) return;
        OnBusy(true);
        _message.Text = StringTable.CachedText331();
        try
        {
            // A typed key is confirmed; an empty key falls back to checking the existing session.
            if (_key.TextLength > 0) await LicenseManager.Current.ConfirmAsync(_key.Text, _cancellation.Token);
            else await LicenseManager.Current.CheckAsync(_cancellation.Token);
            if (IsDisposed) return;
            // Saved before the preference pull, so the activation persists even if the pull fails
            // or times out.
            LicenseManager.Current.Save(StringTable.CachedText8());
            _key.Clear();
            _message.Text = StringTable.CachedText332();
            using CancellationTokenSource countdown = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
            countdown.CancelAfter(TimeSpan.FromSeconds(30));
            await PreferenceSync.PullAsync(countdown.Token);
            if (IsDisposed || _cancellation.IsCancellationRequested) return;
            LicenseManager.Current.Save(StringTable.CachedText8());
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException)
        {
            // Cancellation from closing stays silent; only the 30 second timeout shows a message.
            if (IsDisposed || _cancellation.IsCancellationRequested) return;
            _message.Text = StringTable.CachedText333();
        }
        catch (Exception exception)
        {
            if (!IsDisposed) _message.Text = exception.Message;
        }
        finally
        {
            // Runs after every path, including the early returns, so input is re-enabled; OnBusy
            // itself skips the controls once the form is disposed.
            OnBusy(false);
        }
    }
}
