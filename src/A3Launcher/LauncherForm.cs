/*
 * Draws the launcher as one borderless scene scaled from a 1000x720 design, rebuilds a list of
 * clickable regions on every paint, and routes mouse presses through hit tests against that list.
 * When the window is shown, Run checks the access key and asks the Updater for a manifest and
 * news. It then plans which files need fetching, lets the player pick an install folder on first
 * use, and downloads, with an Incomplete flag in the user ini around the apply step. Run and its
 * progress callbacks write the shared fields _busy, _status, _file and _total, and the painting
 * code reads them, so each change ends in Invalidate. Play starts the client and uses the manifest
 * and Updater only once Run has loaded them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using A3Update;

namespace A3Launcher
{
    /// Borderless, launcher-artwork UI. The whole window is the 1000x720 scene, so every
    /// region (links, START button, bars, title close/min) is found by hit testing.
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// Folder the launcher runs from; the ini files, the log, the client files and the
        /// writability and disk-space checks are all resolved against it.
        /// </summary>
        private readonly string _dir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Config _cfg;
        private GameSettings _game;
        /// <summary>
        /// Copy of _bgArt already scaled to the client size by Rescale, so OnPaint only blits it
        /// instead of rescaling the art on every frame.
        /// </summary>
        private Bitmap _bg;
        private readonly Bitmap _bgArt = Art.Image("bg.png");
        /// <summary>
        /// One image per START state, keyed by the exact strings DrawStart chooses, so each state
        /// needs a matching start_&lt;state&gt;.png.
        /// </summary>
        private readonly Dictionary<string, Bitmap> _start =
            new[] { "normal", "hover", "pressed", "disabled" }
                .ToDictionary(s => s, s => Art.Image("start_" + s + ".png"));

        /// <summary>
        /// Example from Rescale: at 144 dpi with a 2560x1400 working area, 144/96 = 1.5,
        /// 0.95*2560/1000 = 2.43 and 0.95*1400/720 = 1.85, so _k = 1.5 and the window is 1500x1080.
        /// </summary>
        private float _k = 1f; // screen pixels per design pixel
        private const float DW = 1000f, DH = 720f;

        /// <summary>
        /// _manifest and _up stay null until Run has checked the server; the footer, the news
        /// fallback and Play test _manifest before using either.
        /// </summary>
        private Manifest _manifest;
        private Updater _up;
        private News _news = new News();
        private CancellationTokenSource _cts;
        /// <summary>
        /// _busy guards Run against re-entry and greys Full Check; _offline only changes the
        /// empty-news text.
        /// </summary>
        private bool _busy, _offline;
        private string _status = "Starting...";
        private bool _statusBad;
        /// <summary>
        /// Fractions from 0 to 1 that fill the file and total bars; Bar clamps anything above 1.
        /// </summary>
        private float _file, _total;

        /// <summary>
        /// Used only by OnMouseDown when a press lands on no region.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        // ---------------------------------------------------------------- art

        // Hit regions live in design pixels so resizing the window just re-scales them.
        private sealed class Hot
        {
            /// <summary>
            /// Held in design pixels so the same region survives a rescale; HitTest divides the
            /// mouse point by _k before comparing.
            /// </summary>
            public RectangleF R;
            public Action Click;
            public string Tip;
            /// <summary>
            /// When set, HitTest treats the region as a circle whose diameter is the rectangle's
            /// width.
            /// </summary>
            public bool Round;
        }
        /// <summary>
        /// Cleared and refilled on every OnPaint in drawing order; HitTest scans it from the end,
        /// so a region drawn later wins where two overlap.
        /// </summary>
        private readonly List<Hot> _hots = new List<Hot>();
        /// <summary>
        /// New Hot objects are made on every paint, so hover and press are matched by comparing
        /// rectangles, never by reference.
        /// </summary>
        private Hot _over;          // region under the cursor
        private Hot _down;          // region being pressed
        private readonly ToolTip _tip = new ToolTip();

        /// <summary>
        /// With openSettings true, the settings dialog opens right after the window first appears.
        /// </summary>
        public LauncherForm(bool openSettings = false)
        {
            // Own ini is tidied before we read it, so nothing modules left there is trusted.
            ClientLayout.Tidy(_dir);
            _cfg = Config.Load(_dir);
            _game = new GameSettings(_dir);
            Text = _cfg.Title + " Launcher";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            // Rescale does its own DPI scaling, so automatic form scaling is turned off to avoid
            // scaling twice.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.Black;
            KeyPreview = true;
            // A missing or unreadable embedded icon leaves the default icon; any error is
            // swallowed.
            try { using (var s = typeof(LauncherForm).Assembly.GetManifestResourceStream("A3Launcher.art.icon.ico")) if (s != null) Icon = new Icon(s); } catch { }
            Rescale();
            // OpenSettings is queued with BeginInvoke, so Run starts first and the dialog opens
            // once Run yields at an await or returns.
            Shown += async (s, e) =>
            {
                Updater.CleanOld(_dir);
                if (openSettings) BeginInvoke(new Action(OpenSettings));
                await Run(false);
            };
            // While an update runs, answering No keeps the window open; any other close cancels
            // the token so a running Plan or Apply stops. Run and MoveTo clear _busy before
            // calling Close to skip this question.
            FormClosing += (s, e) =>
            {
                if (_busy && MessageBox.Show(this, "An update is running. Stop it and close?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    e.Cancel = true;
                else _cts?.Cancel();
            };
            // Escape is ignored while busy; Return goes to Play, which checks CanStart itself.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && !_busy) Close(); else if (e.KeyCode == Keys.Return) Play(); };
        }

        /// Design pixels are multiplied by the screen's DPI scale, capped so the window
        /// fits in 95% of the working area.
        private void Rescale()
        {
            float dpi;
            using (var g = CreateGraphics()) dpi = g.DpiX;
            // The screen is the one under the cursor, so the window fits the monitor the player is
            // using.
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            _k = Math.Min(dpi / 96f, Math.Min((area.Width * 0.95f) / DW, (area.Height * 0.95f) / DH));
            ClientSize = new Size((int)(DW * _k), (int)(DH * _k));
            // The previous scaled buffer is disposed before a new one of the new size replaces it.
            _bg?.Dispose();
            _bg = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (var g = Graphics.FromImage(_bg)) { Art.Quality(g); g.DrawImage(_bgArt, 0, 0, ClientSize.Width, ClientSize.Height); }
            Invalidate();
        }

        /// <summary>
        /// Converts a design-pixel rectangle to screen pixels; all drawing goes through it or
        /// through _k directly.
        /// </summary>
        private RectangleF S(RectangleF r) => new RectangleF(r.X * _k, r.Y * _k, r.Width * _k, r.Height * _k);

        private static readonly FontFamily Body = SafeFamily("Segoe UI");

        /// <summary>
        /// Size is given in design pixels and scaled by _k, never below 1 pixel; a style the family
        /// lacks falls back to Regular instead of throwing.
        /// </summary>
        private Font F(FontFamily f, float px, FontStyle st = FontStyle.Regular) =>
            new Font(f, Math.Max(1f, px * _k), f.IsStyleAvailable(st) ? st : FontStyle.Regular, GraphicsUnit.Pixel);

        private static FontFamily SafeFamily(string n)
        {
            // A font that is not installed makes the constructor throw, so the generic sans-serif
            // family is used instead.
            try { return new FontFamily(n); } catch { return System.Drawing.FontFamily.GenericSansSerif; }
        }

        // ---------------------------------------------------------------- drawing

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Art.Quality(g);
            g.DrawImageUnscaled(_bg, 0, 0);
            // Regions exist only while drawn: each Draw method below re-adds its own. The call
            // order sets which region wins in HitTest.
            _hots.Clear();
            DrawTitle(g);
            DrawLinks(g);
            DrawNews(g, "news", "NEWS & ANNOUNCEMENTS", 90);
            DrawNews(g, "event", "EVENTS & CONTESTS", 314);
            DrawProgress(g);
            DrawStart(g);
            DrawFooter(g);
        }

        /// <summary>
        /// Takes the rectangle in design pixels; the shadow is the same text one design pixel down
        /// and right, drawn first so the real text sits on top. Text never wraps and is cut with an
        /// ellipsis.
        /// </summary>
        private void DrawText(Graphics g, string s, Font f, Color c, RectangleF r, StringAlignment h = StringAlignment.Near, StringAlignment v = StringAlignment.Center, bool shadow = true)
        {
            using (var sf = new StringFormat { Alignment = h, LineAlignment = v, Trimming = StringTrimming.EllipsisCharacter,
                                               FormatFlags = StringFormatFlags.NoWrap })
            {
                var d = S(r);
                if (shadow) using (var b = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
                        g.DrawString(s, f, b, new RectangleF(d.X + _k, d.Y + _k, d.Width, d.Height), sf);
                using (var b = new SolidBrush(c)) g.DrawString(s, f, b, d, sf);
            }
        }

        /// <summary>
        /// Returns the width in design pixels by dividing out _k, so callers can lay out in design
        /// space.
        /// </summary>
        private float Measure(Graphics g, string s, Font f) => g.MeasureString(s, f).Width / _k;

        private Hot Add(RectangleF r, Action click, string tip = null, bool round = false)
        {
            var h = new Hot { R = r, Click = click, Tip = tip, Round = round };
            _hots.Add(h);
            return h;
        }

        /// <summary>
        /// Compares by rectangle value, so two regions with the same rectangle would both show as
        /// hovered.
        /// </summary>
        private bool Over(RectangleF r) => _over != null && _over.R == r;

        private void DrawTitle(Graphics g)
        {
            // Close / minimise, drawn in the art's own strokes.
            var close = new RectangleF(966, 4, 24, 20);
            var min = new RectangleF(938, 4, 24, 20);
            using (var p = new Pen(Over(close) ? Color.White : Art.Ink, 2f * _k))
            {
                var r = S(close);
                // d is the half-length of each stroke of the cross, 5 design pixels either side of
                // the centre.
                float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, d = 5 * _k;
                g.DrawLine(p, cx - d, cy - d, cx + d, cy + d);
                g.DrawLine(p, cx + d, cy - d, cx - d, cy + d);
            }
            Add(close, () => Close(), "Close");
            using (var p = new Pen(Over(min) ? Color.White : Art.Ink, 2f * _k))
            {
                var r = S(min);
                float x = r.X + r.Width / 2, y = r.Y + r.Height / 2 + 4 * _k;
                g.DrawLine(p, x - 6 * _k, y, x + 6 * _k, y);
            }
            Add(min, () => WindowState = FormWindowState.Minimized, "Minimise");

            // Settings, at the left of the minimise button.
            using (var f = F(Body, 14f))
            {
                // The label box is the text width plus 8 of padding, with its right edge at 930,
                // just left of the minimise box at 938.
                float w = Measure(g, "Settings", f) + 8;
                var r = new RectangleF(930 - w, 3, w, 22);
                DrawText(g, "Settings", f, Over(r) ? Color.White : Art.Ink, r, StringAlignment.Center, StringAlignment.Center);
                Add(r, OpenSettings, "Screen size, graphics and game options");
            }
        }

        private void DrawLinks(Graphics g)
        {
            float x = 36f;
            using (var f = F(Body, 15f))
            {
                // The welcome line appears only when there are neither left links nor a right link
                // URL.
                if (_cfg.Links.Count == 0 && _cfg.LinkRight.Item2 == null)
                    DrawText(g, "Welcome to " + _cfg.Title, f, Art.Muted, new RectangleF(36, 41, 600, 32));
                for (int n = 0; n < _cfg.Links.Count; n++)
                {
                    var (label, url) = _cfg.Links[n];
                    float w = Measure(g, label, f) + 4;
                    var r = new RectangleF(x, 41, w, 32);
                    DrawText(g, label, f, Over(r) ? Color.White : Art.Ink, r);
                    if (Over(r)) using (var p = new Pen(Art.Gold, _k))
                        { var rr = S(r); g.DrawLine(p, rr.X, rr.Bottom - 6 * _k, rr.Right - 4 * _k, rr.Bottom - 6 * _k); }
                    Add(r, () => Open(url), url);
                    // Example: a label 60 wide sits at 36 to 100; x becomes 36+64+14 = 114, the
                    // divider is drawn at 114, and the next label starts at 130.
                    x += w + 14;
                    if (n < _cfg.Links.Count - 1)
                    {
                        using (var p = new Pen(Color.FromArgb(120, Art.Muted), _k))
                            g.DrawLine(p, x * _k, 50 * _k, x * _k, 65 * _k);
                        x += 16;
                    }
                }
                // The right link is right-aligned to end at 962 and is shown only when its URL is
                // not null.
                if (_cfg.LinkRight.Item2 != null)
                {
                    var (label, url) = _cfg.LinkRight;
                    float w = Measure(g, label, f) + 4;
                    var r = new RectangleF(962 - w, 41, w, 32);
                    DrawText(g, label, f, Over(r) ? Color.FromArgb(255, 220, 140) : Art.Gold, r);
                    Add(r, () => Open(url), url);
                }
            }
        }

        private void DrawNews(Graphics g, string kind, string title, float top)
        {
            // At most five items per column.
            var items = _news.Of(kind).Take(5).ToList();
            // The manifest carries news text too; show its first lines if the
            // service has nothing of its own.
            if (items.Count == 0 && kind == "news" && _manifest?.News.Length > 0)
                items = _manifest.News.Split('\n').Where(l => l.Trim().Length > 0).Take(5)
                               .Select(l => new News.Item { Kind = "news", Title = l.Trim() }).ToList();
            // Rows start 46 below the section top and step by 34, so five news rows starting at 90
            // end at 90+46+4*34+30 = 302, before the events column at 314.
            float y = top + 46;
            using (var f = F(Body, 16f))
            using (var date = F(Body, 12.5f))
            {
                if (items.Count == 0)
                    DrawText(g, _offline ? "Not connected to the update server." : kind == "news" ? "No news yet." : "No events right now.",
                        f, Art.Muted, new RectangleF(596, y, 360, 30));
                foreach (var it in items)
                {
                    var r = new RectangleF(592, y, 370, 30);
                    // Only items with a link get hover styling and a clickable region.
                    bool hov = it.Link.Length > 0 && Over(r);
                    // The little diamond bullet.
                    using (var b = new SolidBrush(Art.Gold))
                    {
                        var c = S(new RectangleF(600, y + 15, 0, 0));
                        float h = 3.5f * _k;
                        g.FillPolygon(b, new[] { new PointF(c.X, c.Y - h), new PointF(c.X + h, c.Y), new PointF(c.X, c.Y + h), new PointF(c.X - h, c.Y) });
                    }
                    // A dated item gives up 78 design pixels on the right for the date, and its
                    // title box shrinks by the same amount.
                    float rw = it.Date.Length > 0 ? 78 : 0;
                    DrawText(g, it.Title, f, hov ? Color.White : Art.Ink, new RectangleF(612, y, 350 - rw, 30));
                    if (rw > 0) DrawText(g, it.Date, date, Art.Muted, new RectangleF(962 - rw, y, rw, 30), StringAlignment.Far);
                    if (hov)
                        using (var p = new Pen(Color.FromArgb(160, Art.Gold), _k))
                        { var tx = S(new RectangleF(612, y + 25, Math.Min(Measure(g, it.Title, f), 350 - rw), 0)); g.DrawLine(p, tx.X, tx.Y, tx.Right, tx.Y); }
                    if (it.Link.Length > 0) Add(r, () => Open(it.Link), it.Link);
                    y += 34;
                }
            }
        }

        /// <summary>
        /// v is a fraction; v of 0 or less shows only the empty track. The fill is at least as wide
        /// as the bar is tall, so a tiny value still shows a round dot.
        /// </summary>
        private void Bar(Graphics g, RectangleF r, float v)
        {
            var s = S(r);
            using (var p = Art.Round(s, s.Height / 2)) using (var b = new SolidBrush(Color.FromArgb(230, 8, 8, 10))) g.FillPath(b, p);
            using (var p = Art.Round(s, s.Height / 2)) using (var pen = new Pen(Color.FromArgb(150, Art.Edge), _k)) g.DrawPath(pen, p);
            if (v <= 0) return;
            // Example at _k = 1 on the 504-wide bar: v = 0.5 gives a fill of (504-2)*0.5 = 251
            // pixels.
            var f = new RectangleF(s.X + _k, s.Y + _k, Math.Max(s.Height, (s.Width - 2 * _k) * Math.Min(1f, v)), s.Height - 2 * _k);
            using (var p = Art.Round(f, f.Height / 2))
            using (var b = new LinearGradientBrush(new PointF(0, f.Y), new PointF(0, f.Bottom),
                Color.FromArgb(255, 252, 240), Color.FromArgb(214, 176, 104))) g.FillPath(b, p);
        }

        private void DrawButton(Graphics g, RectangleF r, string text, Action click, bool enabled)
        {
            var s = S(r);
            // The pressed look needs the press to have started on this same rectangle and the
            // cursor still to be over it.
            bool hov = enabled && Over(r), dn = hov && _down != null && _down.R == r;
            using (var p = Art.Round(s, 4 * _k))
            {
                var top = !enabled ? Color.FromArgb(40, 40, 44) : dn ? Color.FromArgb(30, 28, 24) : hov ? Color.FromArgb(78, 64, 30) : Color.FromArgb(52, 48, 40);
                var bot = !enabled ? Color.FromArgb(26, 26, 30) : dn ? Color.FromArgb(48, 40, 22) : hov ? Color.FromArgb(40, 32, 16) : Color.FromArgb(26, 24, 22);
                using (var b = new LinearGradientBrush(new PointF(0, s.Y), new PointF(0, s.Bottom), top, bot)) g.FillPath(b, p);
                using (var pen = new Pen(enabled ? (hov ? Art.Gold : Art.Muted) : Color.FromArgb(70, 68, 64), _k)) g.DrawPath(pen, p);
            }
            using (var f = F(Art.DisplayBold, 15f)) DrawText(g, text, f, enabled ? Art.Ink : Color.FromArgb(116, 112, 104), r, StringAlignment.Center, StringAlignment.Center);
            // A disabled button adds no region, so it cannot be clicked even though it is drawn.
            if (enabled) Add(r, click);
        }

        private void DrawProgress(Graphics g)
        {
            using (var f = F(Body, 15f))
            {
                // A status up to 620 design pixels wide fits on one line; longer text uses a
                // smaller font in a taller box, where it may wrap at words and end in an ellipsis.
                if (Measure(g, _status, f) <= 620)
                    DrawText(g, _status, f, _statusBad ? Art.Red : Art.Ink, new RectangleF(30, 581, 630, 26), StringAlignment.Center);
                else using (var small = F(Body, 12.5f))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord })
                        using (var b = new SolidBrush(_statusBad ? Art.Red : Art.Ink))
                            g.DrawString(_status, small, b, S(new RectangleF(30, 574, 630, 38)), sf);
            }
            using (var f = F(Body, 14f))
            {
                DrawText(g, "File Progress:", f, Art.Ink, new RectangleF(26, 608, 110, 22), StringAlignment.Far);
                DrawText(g, "Total Progress:", f, Art.Ink, new RectangleF(26, 638, 110, 22), StringAlignment.Far);
            }
            Bar(g, new RectangleF(146, 613, 504, 12), _file);
            Bar(g, new RectangleF(146, 643, 504, 12), _total);
            // Full Check is enabled only when idle and Cancel only while busy, since both follow
            // _busy.
            DrawButton(g, new RectangleF(668, 598, 156, 32), "Full Check", async () => await Run(true), !_busy);
            DrawButton(g, new RectangleF(668, 636, 156, 32), "Cancel", () => _cts?.Cancel(), _busy);
        }

        /// <summary>
        /// Run sets the Incomplete flag to "1" before Apply and back to "0" only after success. A
        /// cancelled or crashed download therefore keeps START off until a later Run completes.
        /// </summary>
        private bool CanStart => !_busy && File.Exists(Path.Combine(_dir, "A3Client.exe"))
            && IniFile.Get(UserIni, "Launcher", "Incomplete", "0") != "1";

        private void DrawStart(Graphics g)
        {
            var r = new RectangleF(836, 554, 144, 144);
            // Disabled wins over everything; pressed needs the press to have started on this
            // button.
            string state = !CanStart ? "disabled" : Over(r) && _down != null && _down.R == r ? "pressed" : Over(r) ? "hover" : "normal";
            g.DrawImage(_start[state], S(r));
            // The round region keeps the transparent corners of the square image from starting the
            // game.
            if (CanStart) Add(r, Play, "Start the game", round: true);
        }

        private void DrawFooter(Graphics g)
        {
            using (var f = F(Body, 12.5f))
            {
                DrawText(g, _cfg.Title + " Launcher", f, Art.Muted, new RectangleF(16, 698, 300, 18));
                // The client version appears only once a manifest has been loaded.
                DrawText(g, "Screen: " + _game.Mode.Short + "  ·  Launcher 1.8.2" +
                    (_manifest != null ? "  ·  Client " + _manifest.Version : ""), f, Art.Muted,
                    new RectangleF(320, 698, 640, 18), StringAlignment.Far);
            }
        }

        // ---------------------------------------------------------------- input

        private Hot HitTest(Point p)
        {
            // Converts the mouse point to design pixels. Example for START at (836, 554, 144,
            // 144): the centre is (908, 626) and the radius 72, so the corner point (980, 698)
            // gives 72²+72² = 10368 > 5184 and misses.
            float x = p.X / _k, y = p.Y / _k;
            for (int i = _hots.Count - 1; i >= 0; i--)
            {
                var h = _hots[i];
                if (h.Round)
                {
                    float cx = h.R.X + h.R.Width / 2, cy = h.R.Y + h.R.Height / 2, rr = h.R.Width / 2;
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= rr * rr) return h;
                }
                else if (h.R.Contains(x, y)) return h;
            }
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var h = HitTest(e.Location);
            // Acts only when the hovered rectangle changes, so moving within one region does not
            // repaint or reset the tooltip.
            if ((h?.R) != (_over?.R))
            {
                _over = h;
                Cursor = h != null ? Cursors.Hand : Cursors.Default;
                _tip.SetToolTip(this, h?.Tip);
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Leaving the window drops both hover and press, so releasing outside never clicks.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _over = null; _down = null; Cursor = Cursors.Default; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            _down = HitTest(e.Location);
            // A press on no region is passed to the system through SendMessage after releasing
            // capture; any failure is swallowed.
            if (_down == null) { try { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } catch { } }
            else Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A click fires only when the release lands on the same rectangle as the press, so
            // dragging off a button cancels it. BeginInvoke runs the action after mouse handling
            // ends, so dialogs or Close do not run inside this handler.
            var d = _down; _down = null; Invalidate();
            if (d != null && HitTest(e.Location)?.R == d.R && d.Click != null) { Capture = false; BeginInvoke(d.Click); }
        }

        // ---------------------------------------------------------------- actions

        private void Open(string url)
        {
            // Only https links are opened; other URLs from the config or news are ignored without
            // a message.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private async void OpenSettings()
        {
            // OK repaints so the footer shows the new screen mode. The files are read again, as an
            // install or the game may have written them since the window opened.
            _game = new GameSettings(_dir);
            using (var f = new SettingsForm(_game, _k, _dir))
                if (f.ShowDialog(this) == DialogResult.OK) Invalidate();
            // A run still going (settings opened at start-up) is waited for, as Run would refuse
            // the repair or texture run below while busy.
            while (_busy) await Task.Delay(200);
            // A repair request runs a full check; both flags are cleared first so neither fires
            // again on the next settings visit.
            if (SettingsForm.RepairAsked) { SettingsForm.RepairAsked = false; SettingsForm.TexturesChanged = false; Run(true); return; }
            if (SettingsForm.TexturesChanged)
            {
                SettingsForm.TexturesChanged = false;
                // A quick Run reloads the manifest, and ForTier then uses the newly chosen texture
                // tier.
                Run(false); // pick up or fetch the chosen texture pack before START
            }
        }

        private void Status(string s, bool bad = false)
        {
            // Plan's progress callback runs on a pool thread, so the update is sent to the UI
            // thread.
            if (InvokeRequired) { BeginInvoke(new Action(() => Status(s, bad))); return; }
            _status = s; _statusBad = bad; Invalidate();
        }

        private void Log(string s)
        {
            // Each line gets a local timestamp; write errors are ignored so logging can never stop
            // an update.
            try { File.AppendAllText(ClientLayout.LogFile(_dir), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}\r\n"); }
            catch { }
        }

        private async Task Run(bool full)
        {
            // A second call while one runs returns at once, whether from Full Check, settings or
            // Shown.
            if (_busy) return;
            string problem = _cfg.Problem;
            // A config problem ends the run before any network use. The message box appears only
            // for Full Check, so the automatic run at start-up shows just the red status.
            if (problem != null)
            {
                _offline = true;
                Status("Cannot update: " + problem, true);
                if (full) MessageBox.Show(this, "The launcher cannot check for updates:\n\n" + problem +
                    "\n\nFolder: " + _dir, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // This and the config check come before _busy is set, so neither needs the finally
            // block.
            if (IsReleaseKit(_dir))
            {
                Status("This is the release kit's copy of the launcher - it does not install the game here.", true);
                MessageBox.Show(this, "This A3Launcher.exe is the one in the Release kit (it ships with every release).\n\n" +
                    "To play or test, download launcher.zip from the server, unzip it into its own folder " +
                    "(e.g. C:\\Games\\TorsaVio) and run it there.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // From here on, the finally block always clears _busy, on every return and exception
            // path.
            _busy = true;
            _cts = new CancellationTokenSource();
            _file = _total = 0;
            Invalidate();
            try
            {
                // Probed by writing and deleting a temporary file before anything is downloaded.
                if (!Writable())
                {
                    Status("This folder is read-only for the launcher: move it to e.g. C:\\Games\\PelneNor and start it there.", true);
                    return;
                }
                string src = _cfg.Source;
                // A relative source is resolved against the launcher folder; URLs and absolute
                // paths are used as given.
                if (!src.Contains("://") && !Path.IsPathRooted(src)) src = Path.GetFullPath(Path.Combine(_dir, src));
                string key = null;
                // A key is needed only when a server is configured; a null key ends the run, and
                // AccessKey has already set the status.
                if (_cfg.Server.Length > 0)
                {
                    key = await AccessKey(false);
                    if (key == null) return;
                }
                _up = new Updater(_dir, Sources.For(src, key), _cfg.PublicKey) { Log = Log };
                // Files the game may change after install.
                foreach (string keep in new[] { "setup.ini", "bin/dxvk.conf" }) _up.KeepIfPresent.Add(keep);
                Status("Checking for updates...");
                // The manifest is narrowed to the texture tier chosen in the game settings before
                // planning.
                _manifest = (await _up.Check(_cts.Token)).ForTier(_game.Textures);
                _news = await _up.CheckNews(_cts.Token);
                _offline = false;
                Invalidate();
                // Crash reports go to the server with the same key, so they are offered only when
                // a key exists.
                if (key != null)
                    await OfferCrashReports(key);

                // Planning hashes files on a pool thread. Example with n = 100: the status updates
                // at i = 40, 80 and 100.
                var need = await Task.Run(() => _up.Plan(_manifest, full, (i, n) =>
                {
                    // Report every 40th file and the last one.
                    if (i % 40 != 0 && i != n) return;
                    _total = (float)i / n;
                    Status(full ? $"Checking every file: {i} of {n}" : $"Checking files: {i} of {n}");
                }, _cts.Token));
                // Nothing to fetch counts as a finished install, so Incomplete is cleared and
                // START can light up.
                if (need.Count == 0)
                {
                    IniFile.Set(UserIni, ("Launcher", "Incomplete", "0"));
                    _file = _total = 1;
                    Status(full ? "Full check done: every file is correct." : "Client is up to date.");
                    Log($"release {_manifest.Version}: up to date");
                    return;
                }
                // Packed size is what will be downloaded, and unpacked size is what the disk check
                // uses.
                long size = need.Sum(f => f.PackedSize), unpacked = need.Sum(f => f.Size);

                // The first install is chosen by the player: it may be a folder the game
                // already lives in, and refuses the read-only Release kit.
                if (!File.Exists(Path.Combine(_dir, "A3Client.exe")) && IniFile.Get(UserIni, "Launcher", "InstallHere", "") != "1")
                {
                    string target;
                    // The dialog is given the unpacked size of the whole manifest, not only the
                    // missing files.
                    using (var f = new InstallForm(_k, _dir.TrimEnd('\\', '/'), _manifest.Files.Sum(x => x.Size)))
                    {
                        if (f.ShowDialog(this) != DialogResult.OK) { Status("Not installed yet - press Full Check to choose a folder.", true); return; }
                        target = f.Target;
                    }
                    // Paths are compared after normalising and trimming slashes, ignoring case. A
                    // different folder makes MoveTo copy the launcher there and start it, and this
                    // window closes with _busy cleared to skip the close prompt.
                    if (!string.Equals(Path.GetFullPath(target).TrimEnd('\\', '/'),
                                       Path.GetFullPath(_dir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    {
                        if (MoveTo(target)) { _busy = false; Close(); }
                        return;
                    }
                    // Remembered so that later runs in this folder skip the install dialog.
                    IniFile.Set(UserIni, ("Launcher", "InstallHere", "1"));
                }

                long? free = FreeBytes();
                // The download needs its unpacked size plus 200 MB. Example: 3000 MB needed and
                // 3100 MB free gives 3100 < 3200, so the run stops. An unknown free size skips the
                // check.
                if (free is long fb && fb < unpacked + 200L * 1024 * 1024)
                {
                    Status($"Not enough disk space: {unpacked / 1048576.0:0} MB needed, {fb / 1048576.0:0} MB free on this drive.", true);
                    return;
                }
                // Decided before Apply, so the wording stays "Installing" throughout a first
                // install.
                bool fresh = !File.Exists(Path.Combine(_dir, "A3Client.exe"));
                Log($"release {_manifest.Version}: {need.Count} files to download ({size / 1048576.0:0.0} MB)");
                // Progress<T> is created on the UI thread, so this callback runs there. A zero
                // size shows a full bar instead of dividing by zero.
                var prog = new Progress<Progress>(p =>
                {
                    _total = p.Total == 0 ? 1f : (float)p.Done / p.Total;
                    _file = p.FileSize == 0 ? 1f : (float)p.FileDone / p.FileSize;
                    Status((fresh ? "Installing the game" : "Downloading") +
                        $" {p.Index} of {p.Count}: {Path.GetFileName(p.File)}   ({p.Done / 1048576.0:0} of {p.Total / 1048576.0:0} MB)");
                });
                // Apply does not start until the flag is written, so a run that never finishes
                // leaves START disabled.
                IniFile.Set(UserIni, ("Launcher", "Incomplete", "1"));
                // A true result means the launcher file was replaced; the new copy is started from
                // the same path before this one closes.
                bool selfUpdate = await Task.Run(() => _up.Apply(_manifest, need, prog, _cts.Token));
                ClientLayout.Tidy(_dir);
                IniFile.Set(UserIni, ("Launcher", "Incomplete", "0"));
                _file = _total = 1;
                if (selfUpdate)
                {
                    Log("launcher updated itself; restarting");
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath) { WorkingDirectory = _dir, UseShellExecute = false });
                    _busy = false; Close(); return;
                }
                Status(fresh ? "The game is installed - press START to play." : $"Client updated to {_manifest.Version}.");
            }
            catch (OperationCanceledException) { Log("cancelled"); Status("Cancelled - press Full Check to finish (finished files are kept).", true); _file = 0; }
            catch (AccessDeniedException) { Log("access key refused"); IniFile.Set(UserIni, ("Launcher", "AccessKey", "")); Status("Your access key is not accepted any more - press Full Check to enter a new one.", true); }
            catch (Exception ex)
            {
                Log("update failed: " + ex.Message);
                // Network-type failures get the gentler message. _offline is set only when no
                // manifest was ever loaded, so news from an earlier success stays visible.
                bool offline = ex is HttpRequestException || ex is WebException || ex.InnerException is WebException;
                _offline = _manifest == null;
                Status(offline ? "Cannot reach the update server - you can still press START." : "Update failed: " + ex.Message, true);
                // Data errors also get a message box on top of the status line.
                if (ex is InvalidDataException)
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The form may already be disposed after Close, so only a live form is repainted.
                _busy = false;
                if (!IsDisposed) Invalidate();
            }
        }

        private string UserIni => ClientLayout.UserIni(_dir);

        /// Client used to send crash reports to the update server.
        private static readonly HttpClient CrashHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Runs inside Run's try, so a cancellation rethrown here ends the update as cancelled.
        /// </summary>
        private async Task OfferCrashReports(string key)
        {
            // "0" is written only by the Never answer below.
            if (IniFile.Get(UserIni, "Launcher", "CrashReports", "1") == "0") return;
            long seen;
            // A missing or unparsable mark leaves seen at 0, which is passed to Pending as the
            // cut-off.
            long.TryParse(IniFile.Get(UserIni, "Launcher", "CrashSeen", "0"), out seen);
            List<FileInfo> pending;
            // Only reports written in the last 14 days are offered; a failure to list them is
            // logged and skipped.
            try { pending = CrashReports.Pending(_dir, seen).Where(f => f.LastWriteTimeUtc > DateTime.UtcNow.AddDays(-14)).ToList(); }
            catch (Exception e) { Log("crash reports: " + e.Message); return; }
            if (pending.Count == 0) return;
            // Seen now - a report is offered once, even if the player says not now.
            IniFile.Set(UserIni, ("Launcher", "CrashSeen", pending[0].LastWriteTimeUtc.Ticks.ToString()));
            CrashForm.Answer choice;
            using (var dlg = new CrashForm(_k, _cfg.Title, pending.Count, pending[0].FullName))
            { dlg.ShowDialog(this); choice = dlg.Choice; }
            if (choice == CrashForm.Answer.Never)
            { IniFile.Set(UserIni, ("Launcher", "CrashReports", "0")); Log("crash reports: never asked again"); return; }
            // Any answer other than Send sends nothing; only Never turns the offer off for
            // good.
            if (choice != CrashForm.Answer.Send) { Log($"crash reports: {pending.Count} not sent (not now)"); return; }
            int sent = 0;
            // A cancellation from this run's token is rethrown; any other error stops sending the
            // rest.
            foreach (var f in pending) try
                {
                    byte[] text = CrashReports.Clean(File.ReadAllBytes(f.FullName));
                    if (await CrashReports.Send(CrashHttp, _cfg.Server, key, text, "1.8.2", _manifest?.Version ?? "", _cts.Token)) sent++;
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested) { throw; }
                catch (Exception e) { Log("crash report not sent: " + e.Message); break; } // server refused - try again next run
            Log($"crash reports: {sent} of {pending.Count} sent");
        }

        /// <summary>
        /// Tries up to five times. The saved key is checked without a prompt unless forceAsk is
        /// set, and after a refusal every later try prompts with the refusal text. A key is saved
        /// only once the server accepts it.
        /// </summary>
        private async Task<string> AccessKey(bool forceAsk)
        {
            string key = IniFile.Get(UserIni, "Launcher", "AccessKey", "");
            string text = "Enter the access key the server owner gave you.\nIt looks like A3C-1A2B3C-4D5E6F-... and is only for you.";
            for (int tries = 0; tries < 5; tries++)
            {
                if (key.Length == 0 || forceAsk)
                {
                    Status("An access key is needed to download the game.");
                    using (var f = new KeyForm(_k, text, key))
                    {
                        if (f.ShowDialog(this) != DialogResult.OK) { Status("An access key is needed to download the game - press Full Check to enter it.", true); return null; }
                        key = f.Key;
                    }
                }
                Status("Checking your access key...");
                bool ok;
                // Cancel ends the run as cancelled. Any other error while checking counts as no
                // connection: the run stops and is marked offline, and the key is not cleared.
                try { ok = await HttpSource.CheckKey(_cfg.Server, key, _cts.Token); }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested) { throw; }
                catch (Exception) { Status("Cannot reach the download server - check your internet connection.", true); _offline = true; return null; }
                if (ok) { IniFile.Set(UserIni, ("Launcher", "AccessKey", key)); return key; }
                Log("access key refused");
                text = "That key was not accepted (mistyped, or no longer valid).\nCheck it, or ask the server owner for a new one.";
                forceAsk = true;
            }
            return null;
        }

        internal static bool IsReleaseKit(string dir)
        {
            // The folder is treated as the release kit only when its parent holds both files.
            var parent = Path.GetDirectoryName(dir.TrimEnd('\\', '/'));
            return parent != null && File.Exists(Path.Combine(parent, "make-release.bat")) &&
                   File.Exists(Path.Combine(parent, "release.ini"));
        }

        /// Copies the launcher and its settings into the chosen folder and restarts from there.
        private bool MoveTo(string target)
        {
            // Any failure shows in the status and returns false, leaving this launcher running in
            // its current folder.
            try
            {
                Directory.CreateDirectory(target);
                Directory.CreateDirectory(ClientLayout.BinDir(target));
                foreach (var name in new[] { "A3Launcher.exe", "launcher.ini" })
                {
                    if (File.Exists(Path.Combine(_dir, name)))
                    {
                        string keep = Path.Combine(target, name);
                        // Resets attributes on an existing copy so a read-only file cannot block
                        // the overwrite.
                        if (File.Exists(keep)) File.SetAttributes(keep, FileAttributes.Normal);
                        File.Copy(Path.Combine(_dir, name), keep, true);
                    }
                }
                if (File.Exists(UserIni)) File.Copy(UserIni, ClientLayout.UserIni(target), true);
                // The new copy's user ini is marked InstallHere, so the launcher started there
                // skips the install dialog.
                IniFile.Set(ClientLayout.UserIni(target), ("Launcher", "InstallHere", "1"));
                Log("installing in " + target);
                Process.Start(new ProcessStartInfo(Path.Combine(target, "A3Launcher.exe")) { WorkingDirectory = target, UseShellExecute = false });
                return true;
            }
            catch (Exception e) { Status("Cannot use that folder: " + e.Message, true); return false; }
        }

        private bool Writable()
        {
            // Creating and deleting the file is the actual test; any exception means not writable.
            try { string t = Path.Combine(_dir, ".a3write.tmp"); File.WriteAllText(t, "x"); File.Delete(t); return true; }
            catch { return false; }
        }

        private long? FreeBytes()
        {
            // Returns null when the drive cannot be queried, and Run then skips the space check.
            try { return new DriveInfo(Path.GetPathRoot(_dir)).AvailableFreeSpace; } catch { return null; }
        }

        /// <summary>
        /// Runs only when CanStart holds. _busy is set while starting so the buttons grey out, and
        /// the finally block always clears it.
        /// </summary>
        private async void Play()
        {
            if (!CanStart) return; // the START button is only drawn when the files are all there
            try
            {
                _busy = true; Invalidate();
                // Manifest ini values are applied only when a manifest was loaded in this session.
                if (_manifest != null) _up.ApplyIni(_manifest);
                _game.ApplyScreen();
                string exe = _game.Exe;
                // The exe comes from the game settings and may differ from the A3Client.exe that
                // CanStart checks, so it is checked again here.
                if (!File.Exists(exe)) { Status("A3Client.exe is missing - press Full Check.", true); return; }
                _game.Start(exe);
                Log("started " + Path.GetFileName(exe));
                // When the settings ask to close on start, the launcher closes right after
                // starting the game.
                if (_game.CloseOnStart) { _busy = false; Close(); return; }
                Status("Game started.");
            }
            catch (Exception e) { Status("Could not start the game: " + e.Message, true); }
            finally
            {
                _busy = false;
                if (!IsDisposed) Invalidate();
            }
        }
    }
}
