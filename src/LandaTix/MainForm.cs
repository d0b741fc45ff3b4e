using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace LandaTix
{
    // Tarayıcı penceresi: portalı WebView2'de gösterir; açıkken sunucu-tetiğini dinler.
    internal sealed class MainForm : Form
    {
        readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        readonly Timer poll = new Timer { Interval = 60000 };
        bool ready;

        // Browser.Run reads it once the message loop has ended and then starts the program again.
        public static bool RestartRequested;

        public event Action Ready;   // ilk sayfa yüklendi

        public MainForm()
        {
            Text = App.DisplayName;
            Icon = new Icon(typeof(MainForm).Assembly.GetManifestResourceStream("Payload.LandaTix-Orange.ico"));
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1200, 800);
            Controls.Add(web);
            web.NavigationCompleted += (s, e) => { if (!ready) { ready = true; Ready?.Invoke(); } };
            // Polling starts only once the window is shown, so no kick can come behind the launcher.
            poll.Tick += async (s, e) => await Poll();
            Shown += (s, e) => poll.Start();
        }

        public void Prepare()
        {
            // Reading Handle makes the form's and the control's handles while the form is still
            // hidden, so WebView2 initialises without being shown.
            _ = web.Handle;
            web.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = App.DataDir };
            web.Source = new Uri(App.Url);
        }

        // Sunucu-tetiği: zorunlu ve henüz görülmemiş bir sürüm geri sayımlı pencereyi açar.
        internal async Task Poll()
        {
            Updater.Manifest m;
            // A failure or null is ignored until the next tick.
            try { m = await Updater.Fetch(); } catch { return; }
            string seen = null;
            try { seen = System.IO.File.ReadAllText(App.StateFile("gorulen_surum.txt")); } catch { }
            if (m == null || !m.Mandatory || m.Version == seen) return;
            poll.Stop();
            var kick = new KickDialog(m.History, m.KickSeconds);
            // The new process writes the new seen version at its start, so it is not kicked again.
            kick.Finished += () => { RestartRequested = true; Close(); };
            kick.Show(this);   // modeless: the user goes on working and saves
        }
    }
}
