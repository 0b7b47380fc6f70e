/*
 * Shows a borderless, hand-painted dialog that asks whether the crash reports may be sent, and
 * records the answer in Choice. The constructor builds the wording from the crash count and title,
 * places three buttons and a link at fixed positions multiplied by the scale factor, and wires
 * each button to set Choice and DialogResult. OnPaint draws the background, title band, frame,
 * heading and message, and the child controls sit on top.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace A3Launcher
{
    /// <summary>
    /// The question put to the person at the keyboard: there has been a crash report, may it go where the game goes so it can be fixed?
    /// </summary>
    internal sealed class CrashForm : Form
    {
        public enum Answer { Send, NotNow, Never }
        /// <summary>
        /// Starts as NotNow, so a dialog closed without any button reports NotNow.
        /// </summary>
        public Answer Choice { get; private set; } = Answer.NotNow;

        /// <summary>
        /// Scale factor applied to every size, position and font; at k = 1.5 the 520 x 250 client
        /// area becomes 780 x 375.
        /// </summary>
        private readonly float _k;
        private readonly string _message;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        public CrashForm(float k, string title, int count, string newestPath)
        {
            _k = k;
            Text = "Crash report";
            // With count 1 the text is singular; with count 3 it reads "closed unexpectedly 3
            // times since the last start" and asks about the reports in the plural.
            _message = (count == 1 ? "The game closed unexpectedly last time."
                                   : "The game closed unexpectedly " + count + " times since the last start.")
                       + (count == 1 ? "\nSend the crash report to the " + title + " team? It holds"
                                     : "\nSend the crash reports to the " + title + " team? They hold")
                       + " the game version, your PC's parts (processor, graphics card, driver, memory) and where"
                       + " the game failed - not your name, your account or your PC's name.";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(12, 22, 34);
            ForeColor = Art.Ink;
            Font = new Font(Art.Display, 14 * k, GraphicsUnit.Pixel);
            ClientSize = new Size((int)(520 * k), (int)(250 * k));

            // Buttons are 98 wide at x 196, 304 and 412, leaving 10 units between them and 10 to
            // the right edge of the 520-wide form.
            Button send = Btn("Send", 196);
            Button notNow = Btn("Not now", 304);
            Button never = Btn("Never", 412);
            // Setting DialogResult closes a dialog shown with ShowDialog; NotNow and Never both
            // give Cancel, so callers must read Choice to tell them apart.
            send.Click += (s, e) => { Choice = Answer.Send; DialogResult = DialogResult.OK; };
            notNow.Click += (s, e) => { Choice = Answer.NotNow; DialogResult = DialogResult.Cancel; };
            never.Click += (s, e) => { Choice = Answer.Never; DialogResult = DialogResult.Cancel; };
            // Enter triggers Send and Escape triggers Not now; the gold border marks Send as the
            // default.
            send.FlatAppearance.BorderColor = Art.Gold;
            AcceptButton = send;
            CancelButton = notNow;

            LinkLabel show = new LinkLabel
            {
                Text = "Show the report",
                LinkColor = Art.Gold,
                ActiveLinkColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize = true
            };
            show.Location = new Point((int)(28 * k), (int)(208 * k));
            show.LinkClicked += (s, e) =>
            {
                // Opens the newest report in Notepad with the path quoted so spaces in it survive;
                // any failure to start Notepad is ignored and the dialog stays open.
                try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + newestPath + "\"") { UseShellExecute = false }); }
                catch (Exception) { }
            };
            Controls.Add(show);

            // Fires only for presses on the form's own surface, not on its buttons or link.
            MouseDown += (o, e) => { if (e.Button == MouseButtons.Left) { try { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } catch { } } };
        }

        private Button Btn(string t, float x)
        {
            Button b = new Button
            {
                Text = t,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(34, 58, 82),
                ForeColor = Art.Ink,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(120, 150, 175);
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(52, 84, 114);
            b.SetBounds((int)(x * _k), (int)(200 * _k), (int)(98 * _k), (int)(34 * _k));
            Controls.Add(b);
            return b;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Art.Quality(g);
            RectangleF full = new RectangleF(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            using (LinearGradientBrush bg = new LinearGradientBrush(full,
                   Color.FromArgb(16, 30, 46), Color.FromArgb(8, 14, 22), 90f))
                g.FillRectangle(bg, full);
            using (LinearGradientBrush mast = new LinearGradientBrush(new RectangleF(0, 0, full.Width, 40 * _k),
                   Color.FromArgb(34, 26, 16), Color.FromArgb(12, 10, 8), 90f))
                g.FillRectangle(mast, 0, 0, full.Width, 40 * _k);
            using (Pen fr = new Pen(Art.Gold, 2 * _k))
            {
                // The frame is inset by k with a pen 2k wide so the whole stroke stays inside the
                // form; the line below it closes the 40k-high title band.
                g.DrawRectangle(fr, _k, _k, full.Width - 2 * _k, full.Height - 2 * _k);
                g.DrawLine(fr, 0, 40 * _k, full.Width, 40 * _k);
            }
            using (Font h = new Font(Art.DisplayBold, 16 * _k, GraphicsUnit.Pixel))
            using (SolidBrush gb = new SolidBrush(Art.Gold))
                g.DrawString("CRASH REPORT", h, gb, 22 * _k, 9 * _k);
            // The message wraps inside a 464 x 136 box at (28, 54), which ends at 190, above the
            // buttons at 200, with 28-unit margins on both sides.
            using (Font f = new Font(Art.Display, 14 * _k, GraphicsUnit.Pixel))
            using (SolidBrush b = new SolidBrush(Art.Ink))
                g.DrawString(_message, f, b, new RectangleF(28 * _k, 54 * _k, 464 * _k, 136 * _k));
        }
    }
}
