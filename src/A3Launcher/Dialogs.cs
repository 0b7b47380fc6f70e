/*
 * The two small questions the launcher asks, in CrashForm's look: KeyForm for the access key and
 * InstallForm for the folder of a first install. Each is borderless, laid out in a 520 x 250
 * design scaled by k, painted with the title band and gold frame, and says on itself in red what
 * it refuses.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace A3Launcher
{
    internal abstract class PaintedDialog : Form
    {
        protected readonly float _k;
        private readonly string _heading;
        protected readonly Label _refused = new Label { ForeColor = Art.Red, BackColor = Color.Transparent };

        protected PaintedDialog(float k, string title, string heading, string message)
        {
            _k = k;
            _heading = heading;
            Text = title;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(12, 22, 34);
            ForeColor = Art.Ink;
            Font = new Font(Art.Display, 14 * k, GraphicsUnit.Pixel);
            ClientSize = new Size((int)(520 * k), (int)(250 * k));
            Place(new Label { Text = message, ForeColor = Art.Ink, BackColor = Color.Transparent }, 28, 52, 464, 62);
            Place(_refused, 28, 160, 464, 26);
        }

        protected void Place(Control c, float x, float y, float w, float h)
        {
            c.SetBounds((int)(x * _k), (int)(y * _k), (int)(w * _k), (int)(h * _k));
            Controls.Add(c);
        }

        protected Button Btn(string text, float x, float w, EventHandler click)
        {
            var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(34, 58, 82),
                                 ForeColor = Art.Ink, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Color.FromArgb(120, 150, 175);
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(52, 84, 114);
            b.Click += click;
            Place(b, x, 200, w, 34);
            return b;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Art.Quality(g);
            var full = new RectangleF(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            using (var bg = new LinearGradientBrush(full, Color.FromArgb(16, 30, 46), Color.FromArgb(8, 14, 22), 90f))
                g.FillRectangle(bg, full);
            using (var band = new LinearGradientBrush(new RectangleF(0, 0, full.Width, 40 * _k), Color.FromArgb(34, 26, 16), Color.FromArgb(12, 10, 8), 90f))
                g.FillRectangle(band, 0, 0, full.Width, 40 * _k);
            using (var frame = new Pen(Art.Gold, 2 * _k))
            {
                g.DrawRectangle(frame, _k, _k, full.Width - 2 * _k, full.Height - 2 * _k);
                g.DrawLine(frame, 0, 40 * _k, full.Width, 40 * _k);
            }
            using (var h = new Font(Art.DisplayBold, 16 * _k, GraphicsUnit.Pixel))
            using (var b = new SolidBrush(Art.Gold))
                g.DrawString(_heading, h, b, 22 * _k, 9 * _k);
        }
    }

    /// <summary>Asks for the access key; OK with an empty box is refused.</summary>
    internal sealed class KeyForm : PaintedDialog
    {
        public string Key { get; private set; }

        public KeyForm(float k, string text, string key) : base(k, "Access key", "ACCESS KEY", text)
        {
            var box = new TextBox { Text = key, BackColor = Art.BoxBack, ForeColor = Art.Ink, BorderStyle = BorderStyle.FixedSingle };
            Place(box, 28, 122, 464, 30);
            AcceptButton = Btn("OK", 304, 98, (s, e) =>
            {
                if (box.Text.Trim().Length == 0) { _refused.Text = "Type the key first."; return; }
                Key = box.Text.Trim();
                DialogResult = DialogResult.OK;
            });
            CancelButton = Btn("Cancel", 412, 98, (s, e) => DialogResult = DialogResult.Cancel);
        }
    }

    /// <summary>Chooses the folder of a first install; an empty box and a folder of the release kit are refused.</summary>
    internal sealed class InstallForm : PaintedDialog
    {
        public string Target { get; private set; }

        public InstallForm(float k, string dir, long bytes)
            : base(k, "Install", "INSTALL THE GAME", "The game needs " + (bytes >= 1L << 30 ? $"{bytes / 1073741824.0:0.0} GB" : $"{bytes / 1048576.0:0.0} MB")
                   + " of disk space. Install it in this folder, or choose another one:")
        {
            var box = new TextBox { Text = dir, BackColor = Art.BoxBack, ForeColor = Art.Ink, BorderStyle = BorderStyle.FixedSingle };
            Place(box, 28, 122, 354, 30);
            var browse = new Button { Text = "Browse...", FlatStyle = FlatStyle.Flat, ForeColor = Art.Ink, Cursor = Cursors.Hand };
            browse.Click += (s, e) =>
            {
                using (var f = new FolderBrowserDialog { SelectedPath = box.Text })
                    if (f.ShowDialog(this) == DialogResult.OK) box.Text = f.SelectedPath;
            };
            Place(browse, 392, 121, 100, 32);
            AcceptButton = Btn("Install here", 284, 118, (s, e) =>
            {
                string t = box.Text.Trim();
                if (t.Length == 0) { _refused.Text = "Choose a folder first."; return; }
                if (LauncherForm.IsReleaseKit(Path.GetFullPath(t)))
                { _refused.Text = "That folder belongs to the release kit - choose another one."; return; }
                Target = t;
                DialogResult = DialogResult.OK;
            });
            CancelButton = Btn("Cancel", 412, 98, (s, e) => DialogResult = DialogResult.Cancel);
        }
    }
}
