using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Each test runs the real InstallerForm against a feed served here, with the registry in a
// temporary Mono registry folder, and plays a user on a WinForms timer.
public class InstallerTests
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7B1C2A0E-5F4A-4D3B-9C21-0A6E2F3D4C5B}_is1";
    // The runner shadow-copies the test assembly; the build output stays the base folder.
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly byte[] Setup = File.ReadAllBytes(Path.Combine(Bin, "Setup.exe"));
    private static readonly string SetupPath = Path.Combine(Path.GetTempPath(), "Track2go-install", "Track2go-Setup-1.2.0.exe");
    private static readonly string FeedUrl;

    private InstallerForm _form;

    static InstallerTests()
    {
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start(); FeedUrl = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        // The installer reads both once, so they are set before its types are first touched.
        Environment.SetEnvironmentVariable("INSTALLER_FEED", FeedUrl);
        string registry = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        // Strings picks its table once, from the UI culture of the thread that first reads it.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
        RuntimeHelpers.RunClassConstructor(typeof(Strings).TypeHandle);
    }

    public InstallerTests() { Install(null); }

    [Fact]
    public void MainInstallsTheFeedVersionInTheUserLanguage()
    {
        using (Feed feed = new Feed())
        {
            feed.Publish("1.2.0", Setup);
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "Installer.exe") + "\"");
            start.UseShellExecute = false;
            start.EnvironmentVariables["INSTALLER_FEED"] = FeedUrl;
            start.EnvironmentVariables["LANG"] = "zh_TW.UTF-8";
            start.EnvironmentVariables.Remove("LC_ALL");
            start.EnvironmentVariables.Remove("LC_MESSAGES");
            using (Process p = Process.Start(start))
            {
                // The window closes by itself once the setup has been handed over.
                Assert.True(p.WaitForExit(60000), "the installer did not close by itself");
            }
        }
        Assert.Equal("1.2.0", Registered("DisplayVersion"));
        Assert.Equal("tc", Registered("Inno Setup: Language"));
    }

    [Fact]
    public void CheckComparesTheFeedWithTheInstalledVersion()
    {
        using (Feed feed = new Feed())
        {
            feed.Publish("1.2.0", Setup);
            // Not installed, and installed older: the text shows and the download runs on to the
            // setup, which closes the window.
            Run(Step(() => Info == "Track2go is not installed on this computer yet. Latest: v1.2.0"));
            Assert.Equal("1.2.0", Registered("DisplayVersion"));
            Install("1.0.0");
            Run(Step(() => Info == "Installed: v1.0.0   →   Latest: v1.2.0"));
            Assert.Equal("1.2.0", Registered("DisplayVersion"));

            // The same version, a newer one and one that does not parse: up to date, and only an
            // equal or unreadable version offers Install again.
            foreach (string installed in new[] { "1.2.0", "2.0.0", "abc" })
            {
                Install(installed);
                Run(Step(() => Status == "This computer already has the latest version (v" + installed + ").", delegate
                {
                    Assert.Equal(installed != "2.0.0", Button("_main").Visible);
                    if (installed != "2.0.0") Assert.Equal("Install again", Button("_main").Text);
                    Button("_close").PerformClick();
                }));
                Assert.Equal(installed, Registered("DisplayVersion"));
            }
        }
    }

    [Fact]
    public void UnreachableFeedOrBadManifestOffersRetry()
    {
        Feed feed = null;
        try
        {
            // No listener first, then a manifest without parts, then a good one.
            Run(Step(CannotReach, delegate
                {
                    feed = new Feed();
                    feed.Publish("1.2.0", Setup, null, j => j.Replace("\"parts\"", "\"files\""));
                    Button("_main").PerformClick();
                }),
                Step(CannotReach, delegate
                {
                    feed.Publish("1.2.0", Setup);
                    Button("_main").PerformClick();
                }));
            Assert.Equal("1.2.0", Registered("DisplayVersion"));
        }
        finally { if (feed != null) feed.Dispose(); }
    }

    [Fact]
    public void DownloadWithWrongSizeOrHashIsDeletedAndRetried()
    {
        byte[] corrupt = (byte[])Setup.Clone();
        corrupt[corrupt.Length / 2] ^= 0xFF;
        using (Feed feed = new Feed())
        {
            // The manifest promises one byte more than the right parts hold.
            feed.Publish("1.2.0", Setup, null, j => j.Replace("\"size\":" + Setup.Length, "\"size\":" + (Setup.Length + 1)));
            Run(Step(Incomplete, delegate
            {
                Assert.False(File.Exists(SetupPath));
                Button("_close").PerformClick();
            }));
            // Parts of the right size with one byte changed; Retry downloads again, from a mended
            // site, with the manifest it has.
            feed.Publish("1.2.0", Setup, corrupt);
            Run(Step(Incomplete, delegate
            {
                Assert.False(File.Exists(SetupPath));
                feed.Publish("1.2.0", Setup);
                Button("_main").PerformClick();
            }));
        }
        Assert.Equal("1.2.0", Registered("DisplayVersion"));
    }

    [Fact]
    public void SetupThatCannotStartShowsItsOwnError()
    {
        using (Feed feed = new Feed())
        {
            // Right size and hash, but not a program.
            feed.Publish("1.2.0", Encoding.ASCII.GetBytes("this is not a program"));
            Run(Step(() => Button("_main").Visible && Button("_main").Text == "Retry", delegate
            {
                Assert.NotEqual("", Status);
                Assert.DoesNotContain("Cannot reach", Status);
                Assert.DoesNotContain("incomplete", Status);
                Button("_close").PerformClick();
            }));
        }
        Assert.Null(Registered("DisplayVersion"));
    }

    [Fact]
    public void CloseDuringDownloadCancelsIt()
    {
        using (Feed feed = new Feed())
        {
            feed.Slow = true;
            feed.Publish("1.2.0", Setup);
            Run(Step(() => Status.StartsWith("Downloading Track2go v1.2.0"), () => Button("_close").PerformClick()));
            // Long enough for the slow parts to end; a worker that went on would fill the file.
            Thread.Sleep(Setup.Length / Feed.Chunk * Feed.Pause + 2000);
        }
        Assert.True(new FileInfo(SetupPath).Length < Setup.Length, "the download went on after Close");
        Assert.Null(Registered("DisplayVersion"));
    }

    [Fact]
    public void LanguageFollowsTheUiCulture()
    {
        Dictionary<string, string[]> tables = (Dictionary<string, string[]>)typeof(Strings)
            .GetField("Tables", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.All(tables.Values, t => Assert.Equal(15, t.Length));

        MethodInfo langOf = typeof(Strings).GetMethod("LangOf", BindingFlags.NonPublic | BindingFlags.Static);
        Func<string, object> of = name => langOf.Invoke(null, new object[] { new CultureInfo(name) });
        foreach (string name in new[] { "zh-Hant", "zh-HK", "zh-MO" }) Assert.Equal("zh-TW", of(name));
        foreach (string name in new[] { "zh-SG", "zh-CN" }) Assert.Equal("zh-CN", of(name));
        Assert.Equal("ko", of("ko"));
        Assert.Equal("en", of("de"));
    }

    // A step waits until its condition holds, then acts; with no action it only waits.
    private static Tuple<Func<bool>, Action> Step(Func<bool> when, Action then = null)
    {
        return Tuple.Create(when, then ?? delegate { });
    }

    // Runs the form as Main does and plays the steps in order. The run passes when every step
    // has been taken and the form closed, by itself or by a step, within 30 s.
    private void Run(params Tuple<Func<bool>, Action>[] steps)
    {
        using (_form = new InstallerForm())
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
        {
            int next = 0; bool late = false; Exception failed = null;
            DateTime deadline = DateTime.Now.AddSeconds(30);
            timer.Tick += delegate
            {
                try
                {
                    if (DateTime.Now > deadline) { late = true; _form.Close(); }
                    else if (next < steps.Length && steps[next].Item1()) steps[next++].Item2();
                }
                catch (Exception ex) { failed = ex; timer.Stop(); _form.Close(); }
            };
            timer.Start();
            Application.Run(_form);
            if (failed != null) throw failed;
            Assert.False(late, "timed out at step " + next + " of " + steps.Length + ", showing: " + Info + " / " + Status);
            Assert.Equal(steps.Length, next);
        }
    }

    private bool CannotReach()
    {
        return Status.StartsWith("Cannot reach the Track2go update site") && Button("_main").Visible
            && Button("_main").Text == "Retry" && Button("_close").Text == "Close";
    }

    private bool Incomplete()
    {
        return Status == "The download was incomplete. Press Retry." && Button("_main").Visible
            && Button("_main").Text == "Retry";
    }

    private string Info { get { return Field<Label>("_info").Text; } }
    private string Status { get { return Field<Label>("_status").Text; } }
    private Button Button(string name) { return Field<Button>(name); }

    private T Field<T>(string name)
    {
        return (T)typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
    }

    // Sets the version as Inno Setup records it; null removes the entry.
    private static void Install(string version)
    {
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        if (version == null) return;
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(UninstallKey)) k.SetValue("DisplayVersion", version);
    }

    private static string Registered(string name)
    {
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(UninstallKey))
            return k == null ? null : k.GetValue(name) as string;
    }

    private static string Sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    // The update site: latest.json and the setup in two parts, one path with a leading slash.
    private sealed class Feed : IDisposable
    {
        public const int Chunk = 64, Pause = 20;
        private readonly HttpListener _listener = new HttpListener();
        private volatile Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        public volatile bool Slow;

        public Feed()
        {
            _listener.Prefixes.Add(FeedUrl + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // The manifest describes setup; the parts are cut from served where it is given, and edit
        // changes the manifest's text, to serve a broken site.
        public void Publish(string version, byte[] setup, byte[] served = null, Func<string, string> edit = null)
        {
            int half = setup.Length / 2;
            served = served ?? setup;
            string json = "{\"version\":\"" + version + "\",\"size\":" + setup.Length + ",\"sha256\":\"" + Sha256(setup)
                + "\",\"parts\":[\"/releases/" + version + "/1.part\",\"releases/" + version + "/2.part\"]}";
            _files = new Dictionary<string, byte[]>
            {
                { "/stable/latest.json", Encoding.UTF8.GetBytes(edit == null ? json : edit(json)) },
                { "/releases/" + version + "/1.part", served.Take(half).ToArray() },
                { "/releases/" + version + "/2.part", served.Skip(half).ToArray() },
            };
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(c); });
            }
        }

        private void Answer(HttpListenerContext c)
        {
            try
            {
                byte[] data;
                if (!_files.TryGetValue(c.Request.Url.AbsolutePath, out data)) { c.Response.StatusCode = 404; c.Response.Close(); return; }
                c.Response.ContentLength64 = data.Length;
                for (int i = 0; i < data.Length; i += Chunk)
                {
                    if (Slow) Thread.Sleep(Pause);
                    c.Response.OutputStream.Write(data, i, Math.Min(Chunk, data.Length - i));
                    c.Response.OutputStream.Flush();
                }
                c.Response.Close();
            }
            catch { }
        }

        public void Dispose() { _listener.Close(); }
    }
}
