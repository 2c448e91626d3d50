/*
 * Keeps the licensing session and device id for the process in one shared instance, and allows
 * game use only while a signed lease is valid. InitializeAsync computes the device id and loads
 * the session, moving a DPAPI-protected file into CredentialStore. ConfirmAsync trades a key for a
 * session, CheckAsync revalidates an existing one, and both pass the server reply to SetValidated,
 * which verifies the lease and lifts the block. The manager starts blocked, and AssertCurrent
 * throws until a validation succeeds and while the lease window is open by both a stopwatch and
 * the wall clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Fonts;

namespace App
{
    internal sealed class LicenseManager
    {
        internal static LicenseManager Current { get; } = new LicenseManager();
        private readonly string _sessionPath = Path.Combine(AppInfo.Home, "MajesticLanvaVel", "session.bin");
        /// <summary>
        /// Unprotect needs the same entropy used at protection time. A mismatch raises
        /// CryptographicException, which InitializeAsync treats as having no saved sign-in.
        /// </summary>
        private readonly byte[] _entropy = Encoding.UTF8.GetBytes("MajesticLanvaVel DPAPI Session v2");
        private string _session, _hwid; private DateTimeOffset _expires, _leaseExpires;
        /// <summary>
        /// A monotonic stopwatch lets the lease end after its allowed seconds even if the system
        /// clock is moved back.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _leaseClock = new System.Diagnostics.Stopwatch();
        private double _leaseSeconds;
        internal DateTimeOffset SubscriptionExpires { get { return _expires; } }
        /// <summary>
        /// Before any validation _nextCheck is DateTimeOffset.MinValue, so NeedsCheck is true at
        /// once.
        /// </summary>
        private DateTimeOffset _nextCheck; internal bool NeedsCheck { get { return DateTimeOffset.UtcNow >= _nextCheck; } }
        private bool _blocked = true; internal string FailureReason { get; private set; } = "License is not checked.";
        internal bool HasSession { get { return !string.IsNullOrEmpty(_session); } }
        internal async Task InitializeAsync()
        {
            // Device id is SHA-256 of "lanvavel-device|v5|", the trimmed lowercase MachineGuid,
            // SystemFamily and BaseBoardProduct, with missing hardware values as empty. A missing
            // MachineGuid throws outside the try below, so InitializeAsync fails.
            _hwid = await Task.Run(() => { using(var rootKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using(var cryptography = rootKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                using(var hardware = rootKey.OpenSubKey(@"SYSTEM\HardwareConfig\Current"))
                {
                    string machine = cryptography?.GetValue("MachineGuid") as string;
                    if(string.IsNullOrWhiteSpace(machine)) throw new InvalidOperationException("This device identity is unavailable.");
                    string raw = "lanvavel-device|v5|" + machine.Trim().ToLowerInvariant() + "|"
                        + (hardware?.GetValue("SystemFamily") as string ?? "").Trim() + "|"
                        + (hardware?.GetValue("BaseBoardProduct") as string ?? "").Trim();
                    using(var stream = new MemoryStream(Encoding.UTF8.GetBytes(raw))) return FileUtil.ComputeSha256(stream);
                } }); try
            {
                // A file over 4096 bytes, or a decrypted session outside 30–150 characters, is
                // handled like a decryption failure and leaves no session. After a good read the
                // session is copied into CredentialStore and the file is deleted, so later starts
                // take the else branch.
                if(File.Exists(_sessionPath)) { byte[] p=File.ReadAllBytes(_sessionPath); if(p.Length>4096) throw new CryptographicException(); _session=Encoding.UTF8.GetString(ProtectedData.Unprotect(p,_entropy,DataProtectionScope.CurrentUser)); if(_session.Length<30||_session.Length>150) throw new CryptographicException(); CredentialStore.WriteCredential(_session); File.Delete(_sessionPath); }
                else _session=CredentialStore.ReadCredential();
            }
            catch(Exception ex) when(ex is CryptographicException || ex is IOException || ex is UnauthorizedAccessException) { _session=null; FailureReason="No saved sign-in.";
            }
        }
        internal async Task SignOutAsync()
        {
            // The local credential is removed before the server call, so a failed or timed-out
            // call still leaves the device signed out. _session is cleared only in finally because
            // EncryptedPostAsync needs it to send the request.
            _blocked = true; FailureReason = "Checking license...";
            CredentialStore.DeleteCredential();
            if(File.Exists(_sessionPath)) File.Delete(_sessionPath);
            using(CancellationTokenSource deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                try { await EncryptedPostAsync("/account.session", null, deadline.Token); }
                catch(Exception ex) { Program.LogException(ex); }
                finally { _session=null; }
        }
        internal async Task ConfirmAsync(string key, CancellationToken cancellation)
        {
            Dictionary<string,object> r = JsonHelper.DeserializeJson(await ApiClient.SendWithFallbackAsync("/account.confirm",
                new { key=key.Trim(), device=_hwid, product="LanvaVel" },null,cancellation,null));
            // The send may finish after cancellation was requested, so the token is checked again
            // before the reply changes any state.
            cancellation.ThrowIfCancellationRequested();
            string session=JsonHelper.GetString(r,"session"); if(session.Length<30||session.Length>150) throw new InvalidOperationException("The sign-in response is invalid.");
            // SetValidated runs before the session is stored, so a reply with a bad lease throws
            // and nothing is kept. If the store write fails, the manager is blocked again and the
            // original error is replaced with a readable message.
            SetValidated(r); _session=session; try { CredentialStore.WriteCredential(session); } catch { _blocked=true; throw new InvalidOperationException("Sign-in could not be saved. Close programs that can read protected files and try again."); }
        }
        internal async Task CheckAsync(CancellationToken cancellation)
        {
            if(!HasSession) throw new InvalidOperationException(StringTable.CachedText300());
            try
            {
                var r=JsonHelper.DeserializeJson(await ApiClient.SendWithFallbackAsync(StringTable.CachedText301(),new { device=_hwid, product="LanvaVel" },_session,cancellation,null)); cancellation.ThrowIfCancellationRequested(); SetValidated(r);
            }
            catch(CodedException ex)
            {
                // Any coded failure schedules the next check 30 seconds out. A temporary one
                // changes nothing else, so a lease already granted keeps working until it expires.
                _nextCheck=DateTimeOffset.UtcNow.AddSeconds(30);
                if(!ex.Temporary)
                {
                    _blocked=true; FailureReason=ex.Message;
                    // For these six codes the session is also removed from memory, CredentialStore
                    // and disk, so the user has to sign in again.
                    if(ex.Code==StringTable.CachedText302()||ex.Code==StringTable.CachedText303()||ex.Code==StringTable.CachedText304()||ex.Code==StringTable.CachedText305()||ex.Code==StringTable.CachedText306()||ex.Code==StringTable.CachedText307())
                    {
                        _session=null; CredentialStore.DeleteCredential(); if(File.Exists(_sessionPath)) File.Delete(_sessionPath);
                    }
                }
                throw;
            }
            catch
            {
                // Any other failure blocks use with a generic reason; in every case the exception
                // is rethrown.
                _blocked=true; FailureReason=StringTable.CachedText308();
                throw;
            }
        }
        private void SetValidated(Dictionary<string,object> r)
        {
            DateTimeOffset now=DateTimeOffset.UtcNow; Dictionary<string,object> lease=TokenVerifier.ParseSignedToken(JsonHelper.GetString(r,"lease"),_hwid,now);
            // The token's issue time must be within 300 seconds of the local clock, otherwise
            // validation fails before any field is updated.
            long serverTime=JsonHelper.GetLong(lease,"issued"); if(Math.Abs(now.ToUnixTimeSeconds()-serverTime)>300) throw new InvalidOperationException("Device time is not synchronized with the licensing service.");
            _expires=DateTimeOffset.FromUnixTimeSeconds(JsonHelper.GetLong(lease,"subscription"));
            _leaseExpires=DateTimeOffset.FromUnixTimeSeconds(JsonHelper.GetLong(lease,"expires"));
            // The allowed lease length is the smaller of wall-clock time left and the server's own
            // lifetime. With issued 1000, expires 4600 and local now 1100, that gives min(3500,
            // 3600) = 3500 seconds.
            _leaseSeconds=Math.Min((_leaseExpires-now).TotalSeconds, (double)(JsonHelper.GetLong(lease,"expires")-serverTime));
            _leaseClock.Restart();
            _nextCheck=now.AddMinutes(5); _blocked=false; FailureReason="";
        }
        internal Task<string> EncryptedPostAsync(string endpoint, Dictionary<string,object> body, CancellationToken cancellation, string role = null)
        {
            if(!HasSession) throw new InvalidOperationException("Sign in before checking the license.");
            // The body is copied so the caller's dictionary is not changed. Device and product are
            // written last and override any keys of the same name.
            var send=body==null?new Dictionary<string,object>():new Dictionary<string,object>(body);
            send["device"]=_hwid; send["product"]="LanvaVel"; return ApiClient.SendWithFallbackAsync(endpoint,send,_session,cancellation,role);
        }
        /// <summary>
        /// Stores the session only while its lease passes the gate for that game, so a session
        /// that was not validated is never kept.
        /// </summary>
        internal void Save(string gameId)
        {
            AssertCurrent(gameId); CredentialStore.WriteCredential(_session);
        }
        internal void AssertCurrent(string gameId)
        {
            // Only the two ids the Engine constructor accepts are allowed here.
            if(gameId != StringTable.CachedText8() && gameId != StringTable.CachedText9()) throw new InvalidOperationException("Unknown game selected.");
            if(_blocked) throw new InvalidOperationException(FailureReason);
            // The lease counts as expired if the stopwatch never started, its elapsed time reaches
            // the allowed seconds, or the wall clock passes the expiry. Expiry sets the block, so
            // later calls fail until a check succeeds again.
            if(!_leaseClock.IsRunning || _leaseClock.Elapsed.TotalSeconds >= _leaseSeconds || DateTimeOffset.UtcNow >= _leaseExpires) { FailureReason="License check required."; _blocked=true; throw new InvalidOperationException(FailureReason); }
        }
    }
    /// <summary>
    /// Draws an image stretched to fill the control over a tinted background, and disposes that
    /// image with the control.
    /// </summary>
    internal sealed class UserImage : Control
    {
        private readonly Image _image;
        internal UserImage(Image image) { _image=image; DoubleBuffered=true; }
        protected override void OnPaintBackground(PaintEventArgs e){TintPainter.PaintWithTints(this,e.Graphics); }
        protected override void OnPaint(PaintEventArgs e) { e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic; e.Graphics.DrawImage(_image, ClientRectangle); base.OnPaint(e); }
        protected override void Dispose(bool disposing) { if(disposing) _image.Dispose(); base.Dispose(disposing); }
    }
    /// <summary>
    /// Paints its background through TintPainter instead of the default solid fill.
    /// </summary>
    internal sealed class PageForm:Form
    {
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            TintPainter.PaintWithTints(this, e.Graphics);
        }
    }
}
