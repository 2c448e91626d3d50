/*
 * Keeps three preference scopes in step with a remote service, starts a single-instance Windows
 * Forms client, keeps a session token in the Windows credential store, and sends text to a host
 * window via WM_COPYDATA. PullAsync rebuilds the shared Revisions and Unacknowledged tables and
 * seeds CloudPreferences, and PushPendingAsync then sends pending writes against those revisions,
 * so a pull must come before any push. Program.Main shows ActivationForm before MainForm, and
 * failures reach ReportFailure, which prefers the host window over a message box. JsonHelper caps
 * every parse at 1 MiB and depth 16.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using LanvaVel.Contracts;

namespace App
{
    static class PreferenceSync
    {
        /// <summary>
        /// One permit, so only one push loop runs at a time; the permit is released in the finally
        /// block only after WaitAsync has succeeded.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Latest server revision per scope: PullAsync resets each of the three scopes to 0 or to
        /// the pulled value, and each successful WriteAsync replaces it with the revision the
        /// server returns.
        /// </summary>
        private static readonly Dictionary<string, long> Revisions = new Dictionary<string, long>();
        /// <summary>
        /// Writes that were sent but not yet confirmed, keyed by scope. WriteAsync removes an entry
        /// only after the whole request succeeds, so a thrown or cancelled write leaves it here for
        /// the next push to resend.
        /// </summary>
        private static readonly Dictionary<string, SyncAttempt> Unacknowledged = new Dictionary<string, SyncAttempt>();
        /// <summary>
        /// Freezes the body, base revision and mutation id of one write so that a retry sends
        /// exactly the same request.
        /// </summary>
        private sealed class SyncAttempt
        {
            internal string Document;
            internal long Revision;
            internal string Mutation = Guid.NewGuid().ToString(); // one durable write preserves its identity
        }
        /// <summary>
        /// For each pending write, an earlier unconfirmed attempt is resent first. A new attempt is
        /// built only if there was none or its body differs. Example: body A fails, the user then
        /// saves B, and the next push resends A, updating Revisions, then sends B against the
        /// revision A returned. If the resend throws, the loop stops and B waits.
        /// </summary>
        internal static async Task PushPendingAsync(CancellationToken cancellation)
        {
            await Gate.WaitAsync(cancellation);
            try
            {
                foreach (var write in CloudPreferences.Pending())
                {
                    SyncAttempt attempt;
                    if (Unacknowledged.TryGetValue(write.Key, out attempt))
                        await WriteAsync(write.Key, attempt, cancellation); // same target, revision and body
                    // After a successful resend, attempt still holds the old body, so an unchanged
                    // pending value causes no second write.
                    if (attempt == null || attempt.Document != write.Value)
                    {
                        // The indexer needs a revision for this scope, which only PullAsync
                        // records.
                        attempt = new SyncAttempt { Document = write.Value, Revision = Revisions[write.Key] };
                        Unacknowledged[write.Key] = attempt;
                        await WriteAsync(write.Key, attempt, cancellation);
                    }
                }
            }
            finally
            {
                Gate.Release();
            }
        }
        /// <summary>
        /// Expects a "state" object whose optional "General", "Operations" and "Automation" entries
        /// each wrap a "document" object and a "revision" number. A scope missing from the server
        /// keeps revision 0 and may be seeded from its legacy file.
        /// </summary>
        internal static async Task PullAsync(CancellationToken cancellation)
        {
            var snapshot = JsonHelper.DeserializeJson(await LicenseManager.Current.EncryptedPostAsync("/v1/client/state", null, cancellation, null));
            object raw;
            var state = snapshot.TryGetValue("state", out raw) ? raw as Dictionary<string, object> : null;
            if (state == null)
                throw new InvalidOperationException("Desktop preference response is malformed.");
            var preferences = new Dictionary<string, string>();
            // Clearing both tables drops any unconfirmed attempts with their mutation ids, so the
            // pulled state becomes the only base for later pushes.
            Revisions.Clear();
            Unacknowledged.Clear();
            foreach (var scope in new[] { "General", "Operations", "Automation" })
            {
                Revisions[scope] = 0;
                object entry;
                if (!state.TryGetValue(scope, out entry))
                    continue;
                var wrapper = entry as Dictionary<string, object>;
                object document;
                if (wrapper == null || !wrapper.TryGetValue("document", out document) || !(document is Dictionary<string, object>))
                    throw new InvalidOperationException("Desktop preferences are malformed: " + scope + ".");
                // Read before the document is stored; a missing or non-numeric revision throws and
                // aborts the pull.
                Revisions[scope] = JsonHelper.GetLong(wrapper, "revision");
                // The document is stored as re-serialized text, and PushPendingAsync compares
                // bodies as text.
                preferences[scope] = JsonHelper.SerializeJson(document);
            }
            // Legacy seeding runs after Initialize and goes through CloudPreferences.Write.
            CloudPreferences.Initialize(preferences);
            var home = AppInfo.Home;
            foreach (var scope in new[] { "General", "Operations", "Automation" })
            {
                if (preferences.ContainsKey(scope))
                    continue;
                // For example, "Operations" reads Home\LanvaVel\Operations\Settings.json, while
                // "General" reads Home\LanvaVel\Settings.json.
                var legacy = Path.Combine(home, "LanvaVel", scope == "General" ? "Settings.json" : Path.Combine(scope, "Settings.json"));
                if (!File.Exists(legacy))
                    continue;
                // 131072 bytes is 128 KiB, checked from file size before any text is read.
                if (new FileInfo(legacy).Length > 131072)
                    throw new InvalidOperationException("Legacy desktop preference file is too large: " + scope);
                var seed = File.ReadAllText(legacy);
                // The parse only validates; its result is discarded and the original text is
                // written, so a malformed legacy file throws and ends the pull.
                JsonHelper.DeserializeJson(seed);
                CloudPreferences.Write(scope, seed);
            }
        }
        /// <summary>
        /// Stores the returned revision, acknowledges the body and forgets the attempt only after
        /// the request and parse both succeed; any exception leaves all three unchanged.
        /// </summary>
        private static async Task WriteAsync(string scope, SyncAttempt attempt, CancellationToken cancellation)
        {
            // The stored text is parsed back so the request carries the document as a nested JSON
            // object, not as a string.
            var request = new Dictionary<string, object> { { "revision", attempt.Revision }, { "document", JsonHelper.DeserializeJson(attempt.Document) }, { "mutation", attempt.Mutation } };
            var response = await LicenseManager.Current.EncryptedPostAsync("/v1/client/state/" + scope, request, cancellation, "Mutation");
            var body = JsonHelper.DeserializeJson(response);
            Revisions[scope] = JsonHelper.GetLong(body, "revision");
            CloudPreferences.Acknowledge(scope, attempt.Document);
            Unacknowledged.Remove(scope);
        }
    }

    static class Program
    {
        /// <summary>
        /// Ready-event name from the command line, cleared by SignalReady so it is signalled at
        /// most once.
        /// </summary>
        private static string _readyEvent;
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
        [STAThread]
        private static void Main(string[] args)
        {
            // Only the exact form READY plus a name of the prefix and 32 lowercase hex digits is
            // accepted; any other arguments are ignored.
            if (args.Length == 2 && args[0] == "READY" && Regex.IsMatch(args[1], "^LanvaVelAppReady-[0-9a-f]{32}$"))
                _readyEvent = args[1];
            // A Local mutex is per session; first is false when another process in this session
            // already holds it, and disposal releases it when Main returns.
            using (var instance = new Mutex(true, @"Local\71E7487A4F4CF9C933310CEB679B22B2_LanvaVel_UI_507C08534AFE2DEE", out var first))
            {
                if (!first)
                {
                    MessageBox.Show("LanvaVel is already running.", "LanvaVel");
                    return;
                }
                // Relative paths resolve against the executable folder, not the launch folder.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                // UI-thread exceptions are logged and displayed; exceptions on other threads are
                // only logged.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => ReportFailure(e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => LogException(e.ExceptionObject as Exception);
                try
                {
                    // Both variables point at the same folder and are set for this process only,
                    // before any form exists.
                    var metadataCache = Path.Combine(AppPaths.DataRoot, "LanvaVel", "WebView2");
                    Directory.CreateDirectory(metadataCache);
                    Environment.SetEnvironmentVariable("LANVAVEL_WEBVIEW2_CACHE", metadataCache, EnvironmentVariableTarget.Process);
                    Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", metadataCache, EnvironmentVariableTarget.Process);
                    SetProcessDPIAware();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    using (var consent = new ActivationForm())
                    {
                        // Declining activation returns with the default exit code 0.
                        if (consent.ShowDialog() != DialogResult.OK)
                            return;
                    }
                    ClientAccess.Configure(new Action<string>(LicenseManager.Current.AssertCurrent));
                    Application.Run(new MainForm());
                }
                catch (Exception ex)
                {
                    // Exit code 1 marks a startup or run failure.
                    Environment.ExitCode = 1;
                    ReportFailure(ex);
                }
            }
        }
        /// <summary>
        /// Sets every valid named event that already exists, from both the argument and the
        /// environment, then clears both sources so later calls do nothing. A name with no existing
        /// event is skipped.
        /// </summary>
        internal static void SignalReady()
        {
            var requested = Environment.GetEnvironmentVariable("LANVAVEL_READY_EVENT");
            foreach (var name in new[] { _readyEvent, requested })
                if (!string.IsNullOrEmpty(name) && Regex.IsMatch(name, "^LanvaVelAppReady-[0-9a-f]{32}$"))
                {
                    try { using (var e = EventWaitHandle.OpenExisting(name)) e.Set(); } catch (WaitHandleCannotBeOpenedException) { }
                }
            Environment.SetEnvironmentVariable("LANVAVEL_READY_EVENT", null);
            _readyEvent = null;
        }
        /// <summary>
        /// Appends a timestamped ToString of the exception, including its stack trace. IO and
        /// access errors are swallowed so logging from an exception handler cannot raise again; a
        /// null exception writes nothing.
        /// </summary>
        internal static void LogException(Exception ex)
        {
            if (ex == null)
                return;
            try
            {
                var dir = Path.Combine(AppPaths.DataRoot, "LanvaVel", "Logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "ErrorLog.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ex + Environment.NewLine + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        private static void ReportFailure(Exception ex)
        {
            LogException(ex);
            // While no window is attached, a message the host window accepts replaces the dialog;
            // otherwise a message box is shown.
            if (!WindowMessenger.ApplicationVisible && WindowMessenger.SendPrefixed(ex.Message))
                return;
            MessageBox.Show(ex.Message, "LanvaVel", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    static class EntryTable
    {
        /// <summary>
        /// Each row pairs a relative file path with a name; the first three names match the
        /// preference scopes PullAsync syncs.
        /// </summary>
        internal static readonly string[][] Entries = new[] {
            new[] { "BotProgram/Settings.json", "General" },
            new[] { "Operations/Settings.json", "Operations" },
            new[] { "Automation/Settings.json", "Automation" },
            new[] { "Music_new/SpotifyUpdateHistory.json", "Music" },
            new[] { "Market_Trade/Theme.json", "Market" }
        };
    }

    static class AppInfo
    {
        internal const string Version = "0.1.4";
        internal const string LauncherVersion = "2.0.0";
        /// <summary>
        /// PullAsync adds another LanvaVel folder below this, so legacy files sit under
        /// Home\LanvaVel.
        /// </summary>
        internal static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanvaVel");
        internal static readonly string[] ApiRoots = new[] { "service.example", "api.service.example" };
    }

    static class CredentialStore
    {
        private const string Target = "LanvaVel/production/session-v1";
        /// <summary>
        /// Field order and types mirror the Win32 CREDENTIALW structure and must not change.
        /// </summary>
        private struct NativeCredential
        {
            public uint Flags;
            public uint Type;
            [MarshalAs(UnmanagedType.LPWStr)] public string TargetName;
            [MarshalAs(UnmanagedType.LPWStr)] public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            [MarshalAs(UnmanagedType.LPWStr)] public string TargetAlias;
            [MarshalAs(UnmanagedType.LPWStr)] public string UserName;
        }
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref NativeCredential credential, uint flags);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, uint type, uint flags);
        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr credential);
        internal static string ReadCredential()
        {
            IntPtr value;
            if (!CredRead(Target, 1, 0, out value))
            {
                var error = Marshal.GetLastWin32Error();
                // 1168 is ERROR_NOT_FOUND, meaning no session is saved; any other failure throws.
                return error == 1168 ? null : throw new Win32Exception(error, "Protected session check failed.");
            }
            try
            {
                var credential = (NativeCredential)Marshal.PtrToStructure(value, typeof(NativeCredential));
                // The blob is UTF-16, so 30 to 300 even bytes means 15 to 150 characters.
                if (credential.CredentialBlobSize < 30 || credential.CredentialBlobSize > 300 || credential.CredentialBlobSize % 2 != 0)
                    throw new InvalidOperationException("Protected session is malformed.");
                return Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
            }
            finally
            {
                // The string is copied before CredFree releases the buffer CredRead allocated.
                CredFree(value);
            }
        }
        internal static void WriteCredential(string token)
        {
            // 30 to 150 characters; 150 characters become 300 bytes, the reader's upper limit.
            if (token == null || token.Length < 30 || token.Length > 150)
                throw new ArgumentException("Invalid session.");
            var pointer = Marshal.StringToCoTaskMemUni(token);
            try
            {
                // Type 1 is a generic credential and Persist 2 keeps it on the local machine; the
                // byte count excludes the terminator.
                var credential = new NativeCredential { Type = 1, TargetName = Target, CredentialBlob = pointer, CredentialBlobSize = (uint)Encoding.Unicode.GetByteCount(token), Persist = 2, UserName = "LanvaVel" };
                if (!CredWrite(ref credential, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Secure session save failed.");
            }
            finally
            {
                // The unmanaged copy of the token is zeroed before it is freed.
                Marshal.ZeroFreeCoTaskMemUnicode(pointer);
            }
        }
        internal static void DeleteCredential()
        {
            // A credential that is already gone counts as deleted.
            if (!CredDelete(Target, 1, 0) && Marshal.GetLastWin32Error() != 1168)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Secure session cleanup failed.");
        }
    }

    static class JsonHelper
    {
        internal static string SerializeJson(object value)
        {
            var serializer = new JavaScriptSerializer(){MaxJsonLength=1048576,RecursionLimit=16};
            return serializer.Serialize(value);
        }
        internal static Dictionary<string, object> DeserializeJson(string json)
        {
            if (json == null || json.Length>1048576)
                throw new InvalidOperationException("Account data is too large.");
            var serializer = new JavaScriptSerializer(){MaxJsonLength=1048576,RecursionLimit=16};
            // The top level must be an object; an array or scalar throws as malformed.
            return serializer.DeserializeObject(json) as Dictionary<string,object> ?? throw new InvalidOperationException("Account data is malformed.");
        }
        internal static string GetString(Dictionary<string, object> value, string key)
        {
            object raw;
            if (value.TryGetValue(key, out raw) && raw is string)
                return (string)raw;
            throw new InvalidOperationException("Account field is missing: " + key + ".");
        }
        internal static long GetLong(Dictionary<string, object> value, string key)
        {
            object raw;
            // JavaScriptSerializer yields int, long or decimal for numbers. A decimal is rounded
            // to nearest even, so 2.5 becomes 2 and 3.7 becomes 4.
            if (!value.TryGetValue(key, out raw) || !(raw is int || raw is long || raw is decimal))
                throw new InvalidOperationException("Account field is missing: " + key + ".");
            return Convert.ToInt64(raw, System.Globalization.CultureInfo.InvariantCulture);
        }
        internal static bool GetBool(Dictionary<string, object> value, string key)
        {
            object raw;
            // A missing or non-boolean value reads as false.
            return value.TryGetValue(key, out raw) && raw is bool && (bool)raw;
        }
        internal static bool ListContains(Dictionary<string, object> value, string key, string target)
        {
            object raw;
            var values = value.TryGetValue(key, out raw) ? raw as System.Collections.IEnumerable : null;
            // Strings are excluded because a string is itself an enumerable of characters.
            if (values == null || raw is string)
                return false;
            foreach (var item in values)
            {
                var text = item as string;
                if (text != null && text == target)
                    return true;
            }
            return false;
        }
    }

    static class FileUtil
    {
        /// <summary>
        /// Data is written and flushed to a uniquely named file beside the target, then swapped in
        /// with Replace or Move. If any step throws, the finally block deletes the leftover
        /// temporary file.
        /// </summary>
        internal static void WriteAtomic(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temporary = path + Fonts.StringTable.CachedText67() + Guid.NewGuid().ToString(Fonts.StringTable.CachedText68()) + Fonts.StringTable.CachedText69();
            try
            {
                // CreateNew fails rather than overwrite an existing file of the same name.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(data, 0, data.Length);
                    // Flush(true) also flushes operating-system buffers to disk before the swap.
                    stream.Flush(true);
                }
                if (File.Exists(path))
                {
                    File.Replace(temporary, path, null);
                    return;
                }
                File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }
        internal static string ComputeSha256(Stream stream)
        {
            using (var sha = SHA256.Create())
            {
                // BitConverter gives dash-separated uppercase byte pairs; the Replace and
                // lowercasing normalise that form.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace(Fonts.StringTable.CachedText70(), Fonts.StringTable.CachedText12()).ToLowerInvariant();
            }
        }
        internal static string ComputeFileSha256(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return ComputeSha256(stream);
            }
        }
        internal static byte[] GetUtf8Bytes(string text)
        {
            // No byte-order mark, and an invalid surrogate throws instead of being replaced.
            return new UTF8Encoding(false, true).GetBytes(text);
        }
    }

    static class WindowMessenger
    {
        /// <summary>
        /// 74 is WM_COPYDATA.
        /// </summary>
        private const int CopyData = 74;
        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder name, int capacity);
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr window, int message, IntPtr wParam, ref CopyDataStruct data, int flags, int timeout, out IntPtr result);
        internal static bool Connected
        {
            get { return Window != IntPtr.Zero; }
        }
        internal static bool ApplicationVisible { get; private set; }
        /// <summary>
        /// Re-read on every access: the environment value must parse to a positive handle and that
        /// window's class name must match, otherwise Zero.
        /// </summary>
        private static IntPtr Window
        {
            get
            {
                long handle;
                if (!long.TryParse(Environment.GetEnvironmentVariable(Fonts.StringTable.CachedText71()), out handle) || handle <= 0)
                    return IntPtr.Zero;
                var window = new IntPtr(handle);
                var name = new StringBuilder(64);
                if (GetClassName(window, name, name.Capacity) == 0 || name.ToString() != Fonts.StringTable.CachedText72())
                    return IntPtr.Zero;
                return window;
            }
        }
        internal static bool SendText(string text)
        {
            var window = Window;
            // Texts over 8000 characters are refused; 8000 would already need 16002 bytes.
            if (window == IntPtr.Zero || text.Length > 8000)
                return false;
            var buffer = Marshal.StringToHGlobalUni(text);
            try
            {
                // Bytes counts UTF-16 units plus the terminator, so "abc" sends 8 bytes.
                var data = new CopyDataStruct { Tag = new IntPtr(1465339953), Bytes = checked((text.Length + 1) * 2), Text = buffer };
                IntPtr result;
                // Flags 3 combine SMTO_BLOCK and SMTO_ABORTIFHUNG with a 5000 ms timeout; success
                // needs both the call and a nonzero reply.
                return SendMessageTimeout(window, CopyData, IntPtr.Zero, ref data, 3, 5000, out result) != IntPtr.Zero && result != IntPtr.Zero;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        internal static void SendCommand(int code, string text)
        {
            SendText(Fonts.StringTable.CachedText73() + code.ToString() + Fonts.StringTable.CachedText74() + text);
        }
        internal static bool SendPrefixed(string text)
        {
            return SendText(Fonts.StringTable.CachedText75() + text);
        }
        /// <summary>
        /// Visibility is set before sending, so ReportFailure shows dialogs from then on even if
        /// this send fails.
        /// </summary>
        internal static void Attach(IntPtr window)
        {
            ApplicationVisible = true;
            SendText(Fonts.StringTable.CachedText76() + window.ToInt64().ToString());
        }
        /// <summary>
        /// Sequential layout matching COPYDATASTRUCT: dwData, cbData, lpData.
        /// </summary>
        private struct CopyDataStruct
        {
            internal IntPtr Tag;
            internal int Bytes;
            internal IntPtr Text;
        }
    }

    /// <summary>
    /// Carries a code and a flag marking the failure as temporary, which defaults to false.
    /// </summary>
    sealed class CodedException : Exception
    {
        internal string Code { get; }
        internal bool Temporary { get; }
        internal CodedException(string code, string message, bool temporary = false) : base(message)
        {
            Code = code;
            Temporary = temporary;
        }
    }
}
