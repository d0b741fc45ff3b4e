/*
 * Starts a per-user desktop client for a web portal. On launch it handles the uninstall switch, or
 * installs itself into the user's local application data folder and relaunches from there, or,
 * when already running from that path, clears leftover update files and opens the browser window.
 * App holds the names, paths, registry key and environment-driven URL and key that the other
 * classes read. Setup writes and removes embedded files, shortcuts and the uninstall registry
 * entry. Browser keeps one instance per session through a named mutex. StartupContext shows a
 * launcher, checks an update manifest, then hands over to the main form once it is both ready and
 * wanted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;

namespace LandaTix
{
    static class App
    {
        public const string Name = "LandaTix";
        public const string DisplayName = "LandaTix";
        public const string Host = "portal.example";
        // LANDATIX_URL and LANDATIX_PUBLIC_KEY point the program at another portal, such as the
        // update server stand-in on this machine; a restarted program inherits them.
        public static string Url { get { return Environment.GetEnvironmentVariable("LANDATIX_URL") ?? "https://portal.example/"; } }
        public static string ManifestUrl { get { return Url + "guncelleme/surum.json"; } }
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LandaTixYggdrasil";
        public static string PublicKeyXml { get { return Environment.GetEnvironmentVariable("LANDATIX_PUBLIC_KEY") ?? "<RSAKeyValue><Modulus>2/TqQKyxAYKZNGVkwASlpUVxjUFctop3WKcmOIhGEku6mOx+PUqDCP+NqaSGqiwRaWSfM2frEkzTKR2IdZxqhTrScK2H59PLliHFQ66k9n+WyuNzfXhWNT4IQqBgq1uabjpEKjNcLWqu/lgfVTcW1L8ECaoBR9EzjpbNqYvRdowgyLW7m9XeTkcmOt4kObL7qYq7uUZ0AHsmDKBbsgWcaEG1naTxSV3vqBG7E4xlP+yn3G9xiH9YKWYAB4ZV04M5ER6wU2sdjzrO9TjjYHyxGbUASBLiZ6CwRuLAEYURURJdQsbsmdQ8uWAdry7xd6DBziOvtq6afaqcBHfB8ZnUl6oe/P5EytMK/rvzm6rW/pY4lKVOeeb5Fl8Ffu/tlg0jl32BlVmBZanxqTU6aYx9MY5wEqEVImttQFWgwL1CocjLggEfGDMryBFG+Ok0PU8sldVpMKGh7DeibDLu2bMuOf4QiQPlZdWxWr14LeUxR09bMzJTuW7UNVNwAmN3+OVZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; } }
        public const string ClientToken = "CLIENT_TOKEN_PLACEHOLDER";
        public static string ClientTag { get { return "YggdrasilApp/" + VersionText + " (" + ClientToken + ")"; } }
        public static string InstallDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandaTix"); } }
        public static string InstalledExe { get { return Path.Combine(InstallDir, "LandaTix.exe"); } }
        public static string DataDir { get { return Path.Combine(InstallDir, "WebView2"); } }
        /// <summary>
        /// State files sit directly in InstallDir, so the recursive delete in Uninstall removes
        /// them with the program.
        /// </summary>
        public static string StateFile(string n) { return Path.Combine(InstallDir, n); }
        public static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "LandaTix.lnk"); } }
        public static string StartMenuLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "LandaTix.lnk"); } }
        /// <summary>
        /// These are bare names; DeleteLegacyLinks appends ".lnk" and looks for each one on the
        /// desktop and in the Start menu programs folder.
        /// </summary>
        public static readonly string[] LegacyLinkNames = { "LandaTix Yggdrasil", "LandaTix Yggdrasil" };
        public static Version Version { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
        public static string VersionText { get { return Version.ToString(3); } }

        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // ORs TLS 1.2 into the enabled protocols, keeping any already set, before any web
                // request is made.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string self = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
                // The uninstall switch is checked first, so it works from any location, and the
                // case-insensitive match also accepts "/Uninstall".
                if (args.Any(a => string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase))) return Setup.Uninstall();
                // A copy running anywhere but InstalledExe acts as installer: it installs, starts
                // the installed copy and exits with 0, so only the installed copy reaches the
                // browser.
                if (!string.Equals(self, Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase))
                {
                    Setup.Install(self);
                    Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = false, WorkingDirectory = InstallDir });
                    return 0;
                }
                Setup.CleanupTempUpdates();
                return Browser.Run();
            }
            catch (Exception ex)
            {
                // Exceptions from install, uninstall or the browser run all end here with a
                // message and exit code 1.
                MessageBox.Show("LandaTix açılamadı:\n" + ex.Message, "LandaTix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    static class Setup
    {
        /// <summary>
        /// Each failed delete, and a failure to list the temp folder, is ignored, so a locked file
        /// simply stays until a later start.
        /// </summary>
        public static void CleanupTempUpdates()
        {
            try
            {
                foreach (string p in Directory.GetFiles(Path.GetTempPath(), "PelteTec_*.exe"))
                    { try { File.Delete(p); } catch { } }
            }
            catch { }
        }

        /// <summary>
        /// The folder must exist and running copies must be closed before files are written, so
        /// none of them is locked. A missing embedded resource throws before the executable is
        /// copied or any shortcut or registry value is written.
        /// </summary>
        public static void Install(string self)
        {
            Directory.CreateDirectory(App.InstallDir);
            CloseRunning();
            foreach (string name in Payload)
            {
                // Resources are looked up as "Payload." plus the file name, e.g.
                // "Payload.WebView2Loader.dll".
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload." + name))
                {
                    if (s == null) throw new InvalidOperationException("Kurulum dosyası eksik: " + name);
                    Retry(() => { using (FileStream f = File.Create(Path.Combine(App.InstallDir, name))) s.CopyTo(f); });
                    s.Position = 0;
                }
            }
            // Deleting before copying, with retries, lets a file still held by a closing instance
            // be replaced once it is released.
            Retry(() => { if (File.Exists(App.InstalledExe)) File.Delete(App.InstalledExe); File.Copy(self, App.InstalledExe, true); });
            DeleteLegacyLinks();
            Shortcut(App.DesktopLink);
            Shortcut(App.StartMenuLink);
            // CreateSubKey opens an existing key too, so a reinstall overwrites these values;
            // EstimatedSize is in kilobytes, so 2048 shows as about 2 MB.
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(App.UninstallKey))
            {
                k.SetValue("DisplayName", App.DisplayName);
                k.SetValue("DisplayVersion", App.VersionText);
                k.SetValue("Publisher", App.DisplayName);
                k.SetValue("DisplayIcon", App.InstalledExe + ",0");
                k.SetValue("InstallLocation", App.InstallDir);
                k.SetValue("UninstallString", "\"" + App.InstalledExe + "\" /uninstall");
                k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("EstimatedSize", 2048, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        static readonly string[] Payload = { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "LandaTix-Orange.ico" };

        /// <summary>
        /// Makes up to 41 attempts, sleeping 250 ms after each IOException or
        /// UnauthorizedAccessException, about ten seconds in all, then rethrows the last one; any
        /// other exception propagates at once.
        /// </summary>
        static void Retry(Action a)
        {
            for (int i = 0; ; i++) { try { a(); return; } catch (IOException) { if (i >= 40) throw; System.Threading.Thread.Sleep(250); } catch (UnauthorizedAccessException) { if (i >= 40) throw; System.Threading.Thread.Sleep(250); } }
        }

        /// <summary>
        /// The current process is skipped so an installer or uninstaller with the same process name
        /// does not close itself. Each other copy gets three seconds after CloseMainWindow before
        /// it is killed, and errors per process are ignored.
        /// </summary>
        static void CloseRunning()
        {
            foreach (Process p in Process.GetProcessesByName("LandaTix"))
                { try { if (p.Id != Process.GetCurrentProcess().Id) { p.CloseMainWindow(); if (!p.WaitForExit(3000)) p.Kill(); } } catch { } }
        }

        static void DeleteLegacyLinks()
        {
            foreach (string name in App.LegacyLinkNames)
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                string link = Path.Combine(Environment.GetFolderPath(folder), name + ".lnk");
                try { if (File.Exists(link)) File.Delete(link); } catch { }
            }
        }

        /// <summary>
        /// Drives the WScript.Shell COM object through late binding. The icon path expects the .ico
        /// that Install copies first. The shortcut object is released after Save and the shell
        /// object in finally, even when a call throws.
        /// </summary>
        static void Shortcut(string link)
        {
            try { if (File.Exists(link)) File.Delete(link); } catch { }
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            try
            {
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { App.InstalledExe });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { App.InstallDir });
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { Path.Combine(App.InstallDir, "LandaTix-Orange.ico") + ",0" });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { App.DisplayName });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
            }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }

        public static int Uninstall()
        {
            // Any answer other than Yes leaves everything in place and returns 0.
            if (MessageBox.Show("LandaTix bu bilgisayardan kaldırılsın mı?\n\nSunucudaki kayıtlarınız silinmez; yalnızca bu bilgisayardaki program ve oturum bilgisi kaldırılır.", "LandaTix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
            CloseRunning();
            foreach (string l in new[] { App.DesktopLink, App.StartMenuLink })
            {
                try { if (File.Exists(l)) File.Delete(l); } catch { }
            }
            DeleteLegacyLinks();
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(App.UninstallKey, false); } catch { }
            string self = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            // The running executable lives inside InstallDir, so it is moved out to a temp file
            // named with eight characters of a new GUID, letting the directory delete below
            // proceed without it; a failed move is ignored.
            if (self.StartsWith(App.InstallDir, StringComparison.OrdinalIgnoreCase))
                { try { File.Move(self, Path.Combine(Path.GetTempPath(), "LandaTix_kaldirildi_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp")); } catch { } }
            // Up to 20 attempts, 250 ms apart after failures, give closed processes about five
            // seconds to release files; the success message appears even if the folder remains.
            for (int i = 0; i < 20 && Directory.Exists(App.InstallDir); i++)
                { try { Directory.Delete(App.InstallDir, true); } catch { System.Threading.Thread.Sleep(250); } }
            MessageBox.Show("LandaTix kaldırıldı.", "LandaTix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
    }

    static class Browser
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);

        /// <summary>
        /// The mutex lives in the Local namespace, so there is one instance per session. A second
        /// start restores and focuses an existing window (9 is SW_RESTORE) and exits.
        /// </summary>
        public static int Run()
        {
            using (System.Threading.Mutex m = new System.Threading.Mutex(true, @"Local\LandaTixYggdrasil", out bool first))
            {
                if (!first)
                {
                    foreach (Process p in Process.GetProcessesByName("LandaTix"))
                    {
                        if (p.Id != Process.GetCurrentProcess().Id && p.MainWindowHandle != IntPtr.Zero)
                        { ShowWindow(p.MainWindowHandle, 9); SetForegroundWindow(p.MainWindowHandle); return 0; }
                    }
                    // If no other copy has a window yet, it waits up to ten seconds for the mutex;
                    // an abandoned mutex is owned by this thread afterwards, so it counts as
                    // acquired.
                    try { first = m.WaitOne(10000); } catch (System.Threading.AbandonedMutexException) { first = true; }
                    if (!first) return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new StartupContext());
                // Restart runs while this process still holds the mutex, so the new process finds
                // no window, waits in WaitOne, and proceeds once this using block releases it.
                return MainForm.RestartRequested ? Restart() : 0;
            }
        }

        static int Restart()
        {
            Process.Start(new ProcessStartInfo(App.InstalledExe) { UseShellExecute = false, WorkingDirectory = App.InstallDir });
            return 0;
        }
    }

    /// <summary>
    /// The launcher is shown first while the main form prepares in the background. mainReady is set
    /// by main.Ready, wantMain by the launcher's Login, and revealed ensures the hand-over happens
    /// once.
    /// </summary>
    sealed class StartupContext : ApplicationContext
    {
        readonly LauncherForm launcher = new LauncherForm();
        MainForm main;
        bool mainReady;
        bool wantMain;
        bool revealed;

        public StartupContext()
        {
            // With the launcher as MainForm, closing it before the hand-over ends the message
            // loop; Reveal switches MainForm to main before closing the launcher, so the loop
            // keeps running.
            MainForm = launcher;
            launcher.Shown += async delegate { await Start(); };
            launcher.Login += OpenMain;
            launcher.Show();
        }

        void OpenMain()
        {
            wantMain = true;
            if (main != null && mainReady) { Reveal(); return; }
            // Fallback: twenty seconds after login, Reveal is marshalled onto the UI thread even
            // if main never reported ready. If the launcher is gone by then, BeginInvoke throws
            // and the error is swallowed.
            System.Threading.Tasks.Task.Delay(20000).ContinueWith(delegate(System.Threading.Tasks.Task _)
            { try { launcher.BeginInvoke((Action)Reveal); } catch { } });
        }

        void Reveal()
        {
            // Returns early when main is not built yet, so the fallback timer does nothing in that
            // case; the Ready handler reveals later because wantMain is set.
            if (revealed || main == null || main.IsDisposed) return;
            revealed = true;
            MainForm = main;
            main.Show();
            main.Activate();
            launcher.Close();
        }

        async System.Threading.Tasks.Task Start()
        {
            launcher.Prepare();
            launcher.Status("Güncellemeler kontrol ediliyor…", null);
            Updater.Manifest m = null;
            try
            {
                var t = Updater.Fetch();
                // Fetch gets eight seconds; on timeout or failure m stays null and startup
                // continues without cancelling the fetch.
                if (await System.Threading.Tasks.Task.WhenAny(t, System.Threading.Tasks.Task.Delay(8000)) == t) m = t.Result;
            }
            catch { }
            if (m != null) { try { File.WriteAllText(App.StateFile("gorulen_surum.txt"), m.Version); } catch { } }
            launcher.UpdateDone();
            main = new MainForm();
            // The handler is attached before Prepare, so a Ready raised during Prepare is still
            // seen; it reveals at once only if Login already set wantMain.
            main.Ready += delegate { mainReady = true; if (wantMain) Reveal(); };
            main.Prepare();
        }
    }
}
