using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using LanvaVel.Contracts;
using Xunit;

public class LicenceTests
{
    private const string Refusal = "The licence service refused this request.";

    [Fact]
    public void RefusedKeyKeepsActivationWindowOpen()
    {
        // An empty credential folder: no stored sign-in.
        string credentials = Path.Combine(Path.GetTempPath(), "licence-tests-" + Guid.NewGuid().ToString("N"));
        // The server is created first so its port can go into the variable, and the nested usings
        // dispose in reverse order, so the variables are restored before the server is killed.
        using (var server = new StandIn())
        using (new Env("LANVAVEL_API_ROOTS", "http://127.0.0.1:" + server.Port))
        using (new Env("ADVAPI32_STUB_DIR", credentials))
        {
            // The form's async handlers continue on this thread, through a context Pump runs (Mono's
            // WinForms context posts to the thread that first made one, which may be another test's).
            var previous = SynchronizationContext.Current;
            // With AutoInstall left on, creating the form would install WinForms' own context over
            // Pending, and its continuations would no longer reach Pump's queue.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(Pending);
            try
            {
                using (var form = new ActivationForm())
                {
                    form.Show();
                    Label[] labels = form.Canvas.Controls.OfType<Label>().ToArray();
                    // The labels are captured once after Show, so this check only sees labels that
                    // exist at that moment.
                    Func<bool> noSignIn = () => labels.Any(label => label.Text == Fonts.StringTable.CachedText330());
                    // Pump gives up after 20 seconds without failing, so the Assert that follows
                    // is what reports a timeout.
                    Pump(noSignIn);
                    Assert.True(noSignIn());
                    form.Canvas.Controls.OfType<TextBox>().Single().Text = "KEY-1234-5678";
                    ((Button)form.AcceptButton).PerformClick();
                    Func<bool> refused = () => labels.Any(label => label.Text == Refusal);
                    Pump(refused);
                    Assert.True(refused());
                    Assert.True(form.Visible && form.DialogResult != DialogResult.OK);
                    // A refused key must leave LicenseManager with no current licence, so
                    // AssertCurrent throws.
                    Assert.Throws<InvalidOperationException>(() => LicenseManager.Current.AssertCurrent(Fonts.StringTable.CachedText8()));
                }
            }
            finally
            {
                // This runs in finally so a failed assertion cannot leave Pending installed on
                // this thread or AutoInstall switched off for later tests.
                SynchronizationContext.SetSynchronizationContext(previous);
                WindowsFormsSynchronizationContext.AutoInstall = true;
            }
        }
        Directory.Delete(credentials, true);
    }

    [Fact]
    public async Task UnreachableRootFallsBackToRefusingService()
    {
        using (var server = new StandIn())
        using (new Env("LANVAVEL_API_ROOTS", "http://127.0.0.1:" + FreePort() + ",http://127.0.0.1:" + server.Port))
        {
            var refusal = await Assert.ThrowsAsync<CodedException>(() => ApiClient.SendWithFallbackAsync("/account.confirm", new { key = "KEY" }, null, CancellationToken.None, null));
            Assert.Equal(Refusal, refusal.Message);
            // A refusal from a reachable service must not be marked temporary, unlike the 503 case
            // below.
            Assert.False(refusal.Temporary);
        }
    }

    [Fact]
    public async Task TemporaryRefusalIsMarkedTemporary()
    {
        int port = FreePort();
        using (var listener = new HttpListener())
        using (new Env("LANVAVEL_API_ROOTS", "http://127.0.0.1:" + port))
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // The request is started before the test waits for it, and the test then plays the
            // server by hand.
            Task<string> sent = ApiClient.SendWithFallbackAsync("/account.check", new { device = "d" }, "session", CancellationToken.None, "Mutation");
            HttpListenerContext context = await listener.GetContextAsync();
            // The last argument reaches the server as the X-LanvaVel-Role header.
            Assert.Equal("Mutation", context.Request.Headers["X-LanvaVel-Role"]);
            byte[] body = Encoding.UTF8.GetBytes("{\"code\":\"busy\",\"message\":\"Try later.\",\"temporary\":true}");
            // A 503 whose JSON body carries code "busy" and temporary true must come back as a
            // CodedException with those same values.
            context.Response.StatusCode = 503;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
            var refusal = await Assert.ThrowsAsync<CodedException>(() => sent);
            Assert.Equal("busy", refusal.Code);
            Assert.True(refusal.Temporary);
        }
    }

    [Fact]
    public void UnverifiedLeaseIsRejected()
    {
        // Input with no signature part is rejected at once.
        Assert.Throws<InvalidOperationException>(() => TokenVerifier.ParseSignedToken("not-a-lease", "d", DateTimeOffset.UtcNow));
        // A lease for this device that has not expired, but its signature is not the service's.
        string lease = "eyJkZXZpY2UiOiJkIiwiaXNzdWVkIjowLCJzdWJzY3JpcHRpb24iOjAsImV4cGlyZXMiOjQxMDI0NDQ4MDB9." + new string('A', 512);
        var rejected = Assert.Throws<InvalidOperationException>(() => TokenVerifier.ParseSignedToken(lease, "d", DateTimeOffset.UtcNow));
        // The message must mention the signature, which tells this failure apart from a
        // malformed-input error.
        Assert.Contains("signature", rejected.Message);
    }

    [Fact]
    public void PendingWriteClearsOnlyWhenItsDocumentIsAcknowledged()
    {
        CloudPreferences.Initialize(new Dictionary<string, string> { { "General", "{}" } });
        CloudPreferences.Write("Automation", "{\"a\":1}");
        CloudPreferences.Write("Automation", "{\"a\":2}");
        // Acknowledging the older document {"a":1} leaves the write pending because the latest
        // write is {"a":2}, so only an acknowledgement of the exact latest value clears it.
        CloudPreferences.Acknowledge("Automation", "{\"a\":1}");
        Assert.Equal("{\"a\":2}", CloudPreferences.Pending().Single(write => write.Key == "Automation").Value);
        CloudPreferences.Acknowledge("Automation", "{\"a\":2}");
        Assert.Empty(CloudPreferences.Pending());
        // Once acknowledged, Read returns the acknowledged document.
        Assert.Equal("{\"a\":2}", CloudPreferences.Read("Automation"));
        CloudPreferences.Write("General", "{\"b\":1}");
        // Re-initialising with an empty map drops the unacknowledged General write as well as the
        // General value stored earlier.
        CloudPreferences.Initialize(new Dictionary<string, string>());
        Assert.Empty(CloudPreferences.Pending());
        Assert.Null(CloudPreferences.Read("General"));
    }

    /// <summary>
    /// Each pass handles pending WinForms messages, runs every queued continuation in FIFO order,
    /// then sleeps 20 ms, until done() holds or 20 seconds pass.
    /// </summary>
    private static void Pump(Func<bool> done)
    {
        for (var clock = Stopwatch.StartNew(); !done() && clock.Elapsed < TimeSpan.FromSeconds(20);)
        {
            Application.DoEvents();
            while (Pending.Queue.TryDequeue(out var post)) post.Key(post.Value);
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// The OS assigns an ephemeral loopback port, which is released straight away, so the number is
    /// only known to be free at that moment.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>stubs/licence_server.py on a free loopback port, stopped when disposed.</summary>
    private static readonly QueueContext Pending = new QueueContext();

    private sealed class QueueContext : SynchronizationContext
    {
        internal readonly System.Collections.Concurrent.ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> Queue = new System.Collections.Concurrent.ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();
        /// <summary>
        /// Only Post is redirected; Send keeps the base behaviour of running the callback directly
        /// on the calling thread.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object state) => Queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(callback, state));
    }

    private sealed class StandIn : IDisposable
    {
        /// <summary>
        /// The port is chosen before the process starts, so it can be passed on the command line.
        /// </summary>
        internal readonly int Port = FreePort();
        private readonly Process _server;
        internal StandIn()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "licence_server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            _server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "licence_server.py") + "\" " + Port) { UseShellExecute = false });
            // Tries to connect every 50 ms for up to 10 seconds, and the first successful
            // connection returns from the constructor.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(50))
                try { using (new TcpClient("127.0.0.1", Port)) return; } catch (SocketException) { }
            // The process is killed before throwing, so a failed start leaves no interpreter
            // running.
            Dispose();
            throw new TimeoutException("The licence server stand-in did not start.");
        }
        public void Dispose() { _server.Kill(); _server.Dispose(); }
    }

    /// <summary>Sets an environment variable and restores it when disposed.</summary>
    private sealed class Env : IDisposable
    {
        private readonly string _name, _old;
        /// <summary>
        /// The old value is read before the new one is set, and if it was null, Dispose removes the
        /// variable again.
        /// </summary>
        internal Env(string name, string value) { _name = name; _old = Environment.GetEnvironmentVariable(name); Environment.SetEnvironmentVariable(name, value); }
        public void Dispose() => Environment.SetEnvironmentVariable(_name, _old);
    }
}
