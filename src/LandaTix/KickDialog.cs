/*
 * Shows a borderless countdown window listing release history, and when the countdown reaches zero
 * or the restart button is clicked it closes itself and raises Finished at most once. The
 * constructor builds the layout and formats the history text. A one-second timer lowers the
 * remaining seconds and refreshes the label through Render. Load centres the window on its owner
 * and only then starts the timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace LandaTix
{
    // Sunucu-tetiği geldiğinde gösterilen küçük pencere: hangi sürüm, ne yenilik + geri sayım.
    // Süre dolunca (ya da düğmeye tıklanınca) pencere kapanır ve Finished olayı tetiklenir.
    internal sealed class KickDialog : Form
    {
        readonly Label info;
        /// <summary>
        /// Started only in the Load handler, so the countdown does not begin until the form is
        /// first shown.
        /// </summary>
        readonly Timer tick = new Timer { Interval = 1000 };
        /// <summary>
        /// Seconds remaining; it can go below zero if the dialog is created with zero or fewer
        /// seconds, and Render clamps that for display.
        /// </summary>
        int left;
        /// <summary>
        /// Guards Finish so the button and the timer cannot both close the form and raise Finished
        /// twice.
        /// </summary>
        bool done;

        public event Action Finished;   // süre doldu ya da "Şimdi yeniden başlat"

        public KickDialog(List<Updater.Release> releases, int seconds)
        {
            left = seconds;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "LandaTix — Sunucular güncelleniyor";
            BackColor = Color.FromArgb(18, 18, 18);
            ForeColor = Color.FromArgb(230, 230, 230);
            Font = new Font("Segoe UI", 10.5f);
            FormBorderStyle = FormBorderStyle.None;
            // With no border style the form has no frame, so this handler draws a one-pixel frame
            // just inside the client area; the minus one keeps the right and bottom edges visible.
            Paint += (s, e) => { using (var pen = new Pen(Color.FromArgb(110, 90, 48))) e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1); };
            // Penceredeki kırmızı ışık yalnız bu diyaloğu gizler (geri sayım sürer).
            var red = new TrafficLights(false);
            // Hide only makes the form invisible; the timer keeps running, so Finish still fires
            // when time runs out.
            red.CloseClick += Hide;
            Controls.Add(red);
            // Places the lights 10 logical pixels from the top-right corner, scaled by current
            // over designed DPI; at 144 DPI the gap is 10 × 144 / 96 = 15.
            Load += (s, e) => { int d = (int)Math.Round(10 * CurrentAutoScaleDimensions.Width / AutoScaleDimensions.Width); red.Location = new Point(ClientSize.Width - red.Width - d, d); red.BringToFront(); };
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = false;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(560, 400);

            var title = new Label { Text = "⚠  Sunucular güncelleniyor", Dock = DockStyle.Top, Height = 46, Padding = new Padding(16, 12, 16, 0), ForeColor = Color.FromArgb(213, 181, 94), Font = new Font("Segoe UI Semibold", 15f) };
            info = new Label { Dock = DockStyle.Top, Height = 58, Padding = new Padding(16, 6, 16, 0), ForeColor = Color.White };

            // Sürüm geçmişi — sadece okunur, kaydırılabilir düz metin.
            var sb = new StringBuilder();
            foreach (var rel in releases)
            {
                sb.AppendLine(rel.Version + (string.IsNullOrEmpty(rel.Title) ? "" : "  —  " + rel.Title));
                foreach (var it in rel.Items) sb.AppendLine("   •  " + it);
                sb.AppendLine();
            }
            // BackColor here reads the form colour set earlier, so the text box blends into the
            // dark background; TrimEnd drops the blank line appended after the last release.
            var body = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = BackColor, ForeColor = Color.FromArgb(190, 190, 190), Dock = DockStyle.Fill, Text = sb.ToString().TrimEnd(), TabStop = false };
            var scroll = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 8) }; scroll.Controls.Add(body);

            var now = new Button { Text = "Şimdi yeniden başlat", AutoSize = true, MinimumSize = new Size(190, 34), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(213, 181, 94), BackColor = Color.FromArgb(28, 28, 28), Margin = new Padding(0) };
            now.FlatAppearance.BorderColor = Color.FromArgb(213, 181, 94);
            now.Click += (s, e) => Finish();
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 10, 16, 10), WrapContents = false };
            bottom.Controls.Add(now);

            // WinForms docks the last-added control first, so title takes the very top, info sits
            // under it, the button bar takes the bottom, and the history panel fills what is left.
            Controls.Add(scroll);       // kaydırılabilir geçmiş
            Controls.Add(bottom);
            Controls.Add(info);
            Controls.Add(title);
            Render();

            // The decrement comes before Render so the label shows the new value; with 60 seconds,
            // the sixtieth tick makes left 0 and calls Finish.
            tick.Tick += (s, e) => { left--; Render(); if (left <= 0) Finish(); };
            // Centring uses the outer size; an owner at Left 100 that is 1000 wide, with this
            // 560-wide dialog, gives Left 100 + (1000 − 560) / 2 = 320.
            Load += (s, e) => { if (Owner != null) Location = new Point(Owner.Left + (Owner.Width - Width) / 2, Owner.Top + (Owner.Height - Height) / 2); tick.Start(); };
        }

        void Render()
        {
            // Math.Max keeps the message from showing a negative count when left has gone below
            // zero.
            info.Text = "Kaydedilmemiş işlemlerinizi şimdi kaydedin." + "\n" +
                        "Program " + Math.Max(0, left) + " saniye içinde yeniden başlatılacak.";
        }

        void Finish()   // süre doldu ya da "Şimdi yeniden başlat"
        {
            if (done) return;
            // Close runs before Finished is raised, so handlers see the dialog already closed.
            done = true; tick.Stop(); Close();
            Finished?.Invoke();
        }
    }
}
