using System;
using System.Drawing;
using System.Windows.Forms;

namespace LandaTix
{
    // İlk pencere: güncelleme denetlenirken durum ve ilerleme gösterir, sonra "Giriş yap" açılır.
    internal sealed class LauncherForm : Form
    {
        readonly Label status;
        readonly ProgressBar progress;
        readonly Button login;

        public event Action Login;   // "Giriş yap"

        public LauncherForm()
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = App.DisplayName;
            Icon = new Icon(typeof(LauncherForm).Assembly.GetManifestResourceStream("Payload.LandaTix-Orange.ico"));
            BackColor = Color.FromArgb(18, 18, 18);
            ForeColor = Color.FromArgb(230, 230, 230);
            Font = new Font("Segoe UI", 10.5f);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(440, 280);
            Padding = new Padding(1);   // keeps the docked children off the gold border
            Paint += (s, e) => { using (var pen = new Pen(Color.FromArgb(110, 90, 48))) e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1); };
            // Kırmızı ışık pencereyi kapatır; bağlamın ana penceresi buyken program da kapanır.
            var lights = new TrafficLights(true);
            lights.CloseClick += Close;
            lights.Location = new Point(ClientSize.Width - lights.Width - 10, 10);
            Controls.Add(lights);

            var title = new Label { Text = App.DisplayName, Dock = DockStyle.Top, Height = 64, Padding = new Padding(20, 24, 20, 0), ForeColor = Color.FromArgb(213, 181, 94), Font = new Font("Segoe UI Semibold", 20f) };
            var version = new Label { Text = "Sürüm " + App.VersionText, Dock = DockStyle.Top, Height = 30, Padding = new Padding(22, 0, 20, 0), ForeColor = Color.FromArgb(150, 150, 150) };
            status = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(22, 18, 20, 0) };
            var bar = new Panel { Dock = DockStyle.Top, Height = 14, Padding = new Padding(22, 0, 22, 0) };
            progress = new ProgressBar { Dock = DockStyle.Fill, MarqueeAnimationSpeed = 30 };
            bar.Controls.Add(progress);

            login = new Button { Text = "Giriş yap", AutoSize = true, MinimumSize = new Size(150, 34), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(213, 181, 94), BackColor = Color.FromArgb(28, 28, 28), Margin = new Padding(0) };
            login.FlatAppearance.BorderColor = Color.FromArgb(213, 181, 94);
            login.Click += (s, e) => Login?.Invoke();
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(20, 12, 20, 14), WrapContents = false };
            bottom.Controls.Add(login);

            // Docked controls are laid out in reverse order of adding, so the top labels are added
            // from the bottom one up.
            Controls.Add(bottom);
            Controls.Add(bar);
            Controls.Add(status);
            Controls.Add(version);
            Controls.Add(title);
            lights.BringToFront();
        }

        public void Prepare()
        {
            login.Enabled = false;
            progress.Style = ProgressBarStyle.Marquee;
        }

        // null gives an endless (marquee) bar, a number that percentage.
        public void Status(string text, int? percent)
        {
            status.Text = text;
            progress.Style = percent == null ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            if (percent != null) progress.Value = percent.Value;
        }

        public void UpdateDone()
        {
            Status("Hazır", 100);
            login.Enabled = true;
        }
    }
}
