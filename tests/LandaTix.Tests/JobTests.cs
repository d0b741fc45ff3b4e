using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LandaTix.Tests
{
    // A temporary install folder and the update server stand-in, with the program's settings
    // pointed at both.
    public sealed class Env : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "landatix-test-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Lines = new List<string>();
        public readonly string Url;
        readonly Process server;

        public Env()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);   // App.InstallDir under Mono
            Directory.CreateDirectory(Path.Combine(Dir, "LandaTix"));
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start(); int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            server = new Process { StartInfo = new ProcessStartInfo("mono", "UpdateServer.exe " + port + " " + Manifest) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory } };
            server.OutputDataReceived += (s, e) => { lock (Lines) if (e.Data != null) Lines.Add(e.Data); };
            server.Start();
            server.BeginOutputReadLine();
            Assert.True(SpinWait.SpinUntil(() => Lines.Count > 0, 20000));
            Url = "http://127.0.0.1:" + port + "/";
            Environment.SetEnvironmentVariable("LANDATIX_URL", Url);
            Environment.SetEnvironmentVariable("LANDATIX_PUBLIC_KEY", Lines[0]);
        }

        public string Manifest { get { return Path.Combine(Dir, "surum.json"); } }

        public void Dispose() { server.Kill(); }
    }

    public sealed class JobTests : IClassFixture<Env>
    {
        readonly Env env;
        public JobTests(Env env) { this.env = env; }

        void Serve(string version, bool mandatory = true, string history = "[]")
        {
            File.WriteAllText(env.Manifest, "{\"version\":" + version + ",\"mandatory\":" + (mandatory ? "true" : "false") + ",\"kick_seconds\":5,\"history\":" + history + "}");
        }

        // Mono's WinForms runs message loops on one thread only, so every test's UI part runs in
        // turn on the same thread, as the program's UI thread.
        static readonly System.Collections.Concurrent.BlockingCollection<Action> parts = new System.Collections.Concurrent.BlockingCollection<Action>();

        static JobTests()
        {
            var t = new Thread(() => { foreach (Action part in parts.GetConsumingEnumerable()) part(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        static void Ui(Action part)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            parts.Add(() => { try { part(); } catch (Exception e) { error = e; } done.Set(); });
            Assert.True(done.Wait(60000));
            if (error != null) throw new Exception("UI", error);
        }

        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        [Fact]
        public void InstallExtractsPayloadAndCopiesItself()
        {
            string self = typeof(App).Assembly.Location;
            // Mono has no COM, so the install stops at the first shortcut.
            Assert.ThrowsAny<Exception>(() => Setup.Install(self));
            foreach (string f in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "LandaTix-Orange.ico" })
                Assert.True(new FileInfo(Path.Combine(App.InstallDir, f)).Length > 0, f);
            Assert.Equal(File.ReadAllBytes(self), File.ReadAllBytes(App.InstalledExe));
        }

        [Fact]
        public void UninstallRemovesInstallFolderOnceConfirmed()
        {
            File.WriteAllText(App.InstalledExe, "");
            int result = -1;
            Ui(() =>
            {
                // Answers the question and the closing message with their default buttons.
                var answer = new System.Windows.Forms.Timer { Interval = 300 };
                answer.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) (f.AcceptButton as Button)?.PerformClick(); };
                answer.Start();
                result = Setup.Uninstall();
                answer.Stop();
            });
            Assert.Equal(0, result);
            Assert.False(Directory.Exists(App.InstallDir));
            Directory.CreateDirectory(App.InstallDir);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void LoginRevealsMainWindowAndClosesLauncher(bool beforeReady)
        {
            Serve("\"3.0.0\"", false);
            Form shown = null;
            LauncherForm launcher = null;
            Ui(() =>
            {
                var ctx = new StartupContext();
                launcher = (LauncherForm)ctx.MainForm;
                var login = All(launcher).OfType<Button>().Single();
                // The button is enabled by UpdateDone, before the main window exists; Ready comes later.
                login.EnabledChanged += delegate
                {
                    if (beforeReady) login.PerformClick();
                    else { var later = new System.Windows.Forms.Timer { Interval = 500 }; later.Tick += delegate { later.Stop(); login.PerformClick(); }; later.Start(); }
                };
                launcher.FormClosed += delegate { shown = ctx.MainForm.Visible ? ctx.MainForm : null; ctx.MainForm.BeginInvoke((Action)ctx.MainForm.Close); };
                Application.Run(ctx);
            });
            Assert.IsType<MainForm>(shown);
            Assert.True(launcher.IsDisposed);
            Assert.Equal("3.0.0", File.ReadAllText(App.StateFile("gorulen_surum.txt")));
        }

        [Fact]
        public async Task FetchParsesSignedManifestAndReusesItWhenUnchanged()
        {
            Serve("\"3.1.0\"", true, "[{\"version\":\"3.1.0\",\"title\":\"Yeni\",\"items\":[\"a\",\"b\"]},{\"title\":\"sürümsüz\"},{\"version\":\"3.0.0\"}]");
            for (int i = 0; i < 2; i++)
            {
                Updater.Manifest m = await Updater.Fetch();
                Assert.Equal("3.1.0", m.Version);
                Assert.True(m.Mandatory);
                Assert.Equal(10, m.KickSeconds);
                Assert.Equal(new[] { "3.1.0", "3.0.0" }, m.History.Select(r => r.Version));
                Assert.Equal(new[] { "a", "b" }, m.History[0].Items);
                Assert.Empty(m.History[1].Items);
            }
            Assert.True(SpinWait.SpinUntil(() => { lock (env.Lines) return env.Lines.Contains("/guncelleme/surum.json 304"); }, 5000));
        }

        [Fact]
        public async Task FetchRejectsForeignSignatureMissingVersionAndMissingManifest()
        {
            Serve("\"3.1.0\"");
            string key = App.PublicKeyXml;
            Environment.SetEnvironmentVariable("LANDATIX_PUBLIC_KEY", System.Security.Cryptography.RSA.Create().ToXmlString(false));
            try { Assert.Null(await Updater.Fetch()); }
            finally { Environment.SetEnvironmentVariable("LANDATIX_PUBLIC_KEY", key); }

            Serve("null");
            Assert.Null(await Updater.Fetch());

            Environment.SetEnvironmentVariable("LANDATIX_URL", env.Url + "yok/");
            try { await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => Updater.Fetch()); }
            finally { Environment.SetEnvironmentVariable("LANDATIX_URL", env.Url); }
        }

        [Theory, InlineData(false), InlineData(true)]
        public void KickDialogFinishesOnceByCountdownOrButton(bool click)
        {
            int finished = 0;
            bool closed = false;
            Ui(() =>
            {
                var kick = new KickDialog(new List<Updater.Release> { new Updater.Release { Version = "3.2.0", Items = { "Yeni" } } }, 1);
                kick.Finished += () => finished++;
                kick.FormClosed += delegate { closed = true; };
                if (click) kick.Shown += delegate { All(kick).OfType<Button>().Single().PerformClick(); };
                // The loop goes on past the countdown, so a second Finished would be seen.
                var end = new System.Windows.Forms.Timer { Interval = 2500 };
                end.Tick += delegate { Application.ExitThread(); };
                end.Start();
                kick.Show();
                Application.Run();
            });
            Assert.Equal(1, finished);
            Assert.True(closed);
        }

        [Theory]
        [InlineData("\"3.2.0\"", true, true)]
        [InlineData("\"3.1.9\"", true, false)]
        [InlineData("\"3.2.0\"", false, false)]
        public void MainWindowRestartsOnlyForMandatoryUnseenVersion(string version, bool mandatory, bool kicked)
        {
            File.WriteAllText(App.StateFile("gorulen_surum.txt"), "3.1.9");
            Serve(version, mandatory, "[{\"version\":\"3.2.0\",\"items\":[\"Yeni\"]}]");
            MainForm.RestartRequested = false;
            bool dialog = false;
            MainForm main = null;
            Ui(() =>
            {
                main = new MainForm();
                main.Shown += async delegate
                {
                    await main.Poll();
                    KickDialog kick = main.OwnedForms.OfType<KickDialog>().SingleOrDefault();
                    dialog = kick != null;
                    // Without a kick the test closes the window; with one, "Şimdi yeniden başlat" must.
                    if (kick == null) main.Close();
                    else All(kick).OfType<Button>().Single().PerformClick();
                };
                Application.Run(main);
            });
            Assert.Equal(kicked, dialog);
            Assert.Equal(kicked, MainForm.RestartRequested);
            Assert.True(main.IsDisposed);
        }
    }
}
