/*
 * A settings dialog that loads a GameSettings object into its controls, lets the player change
 * them, and writes them back only when Save is pressed. The constructor lays out every control in
 * 520 by 944 design units, scaled by _k. It fills each combo from a static option table, whose
 * index order is also used to read the choice back. Quality presets and hand edits are linked both
 * ways: FillPreset pushes a preset into the controls, and ToCustom moves the Quality box to its
 * last entry when the player edits a control. The _setting flag stops that loop while code is
 * setting values. ShowRenderer greys out whatever the chosen renderer ignores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using A3Update;

namespace A3Launcher
{
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Set by the Repair button, which closes the dialog with Cancel so Save never runs, and
        /// left set for code outside this form to read.
        /// </summary>
        public static bool RepairAsked;

        /// <summary>
        /// The settings being edited. Only Save writes to it, and FillPreset and ShowRenderer read
        /// from it.
        /// </summary>
        private readonly GameSettings _s;
        /// <summary>
        /// Scale from design units to pixels, already capped by the constructor so the form fits on
        /// the screen.
        /// </summary>
        private readonly float _k;
        private readonly string _dir;
        private readonly string _recommended;
        private readonly string _recTextures;
        /// <summary>
        /// True while code, not the player, is changing controls. ToCustom returns early while it
        /// is set. The constructor keeps it set until the end, so that loading the checkboxes after
        /// their handlers are attached does not switch the level to Custom.
        /// </summary>
        private bool _setting;
        private bool _gpuRow;               // the machine has two cards to choose between

        /// <summary>
        /// Set only when Save finds a texture tier different from the stored one. It is never
        /// cleared in this form.
        /// </summary>
        public static bool TexturesChanged;

        private const int DesignW = 520;
        private const int DesignH = 944;

        /// <summary>
        /// Used together by the MouseDown handler, so that dragging anywhere on the borderless form
        /// moves it.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Each table pairs the stored value with its displayed label, in combo order. Save reads
        /// Item1 at the selected index, so the labels added to a combo must keep the same order as
        /// its table.
        /// </summary>
        private static readonly (int, string)[] AaOpts = {
            (0, "Off"), (2, "2x"), (4, "4x"), (8, "8x (strong graphics card)") };

        private static readonly (int, string)[] FilterOpts = {
            (-1, "Game default"), (4, "Anisotropic 4x"), (8, "Anisotropic 8x"), (16, "Anisotropic 16x") };

        private static readonly (int, string)[] FpsOpts = {
            (0, "No limit"), (30, "30"), (60, "60"), (120, "120"), (144, "144") };

        private static readonly (int, string)[] FovOpts = {
            (80, "80% - narrower"), (90, "90%"), (100, "100% - as the game"),
            (110, "110%"), (120, "120% - wider"), (130, "130%"), (140, "140% - widest") };

        private static readonly (int, string)[] TextSizeOpts = {
            (100, "100% - as the game"), (115, "115%"), (130, "130% - larger"),
            (150, "150% - largest") };

        private static readonly (int, string)[] AwayOpts = {
            (1, "Minimise the game"), (0, "Keep the game showing") };

        private static readonly (int, string)[] BgOpts = {
            (15, "15 a second - saves power"), (30, "30 a second"), (60, "60 a second"),
            (0, "Same as in front") };

        /// <summary>
        /// The renderer combo is filled from a separate literal list at construction, so this
        /// table's order must match that list.
        /// </summary>
        private static readonly (string, string)[] RendererOpts = {
            ("auto", "Automatic (recommended)"), ("dxvk", "Vulkan (DXVK) only"),
            ("windows", "Windows Direct3D 8 - if the game will not start"),
            ("d3d9", "Direct3D 9 - if the game will not start") };

        private static readonly (string, string)[] TextureOpts = {
            ("standard", "Standard - as the game has always looked"),
            ("high", "High - sharper (bigger download, more memory)"),
            ("ultra", "Ultra - the maps sharper still (strong PCs)") };

        /// <summary>
        /// Returns the index of the option whose value is closest to v, keeping the earlier one on
        /// a tie. Example with FovOpts and v = 95: 80 is 15 away, then 90 is 5 away and becomes
        /// best, then 100 is also 5 away but not closer, so 90 wins. An empty array would give 0.
        /// </summary>
        private static int Nearest((int, string)[] o, int v)
        {
            int best = 0;
            for (int i = 1; i < o.Length; i++)
                if (Math.Abs(o[i].Item1 - v) < Math.Abs(o[best].Item1 - v)) best = i;
            return best;
        }

        // the renderer's id, not the displayed label
        private string ChosenRenderer { get { return RendererOpts[Math.Max(0, _renderer.SelectedIndex)].Item1; } }

        /// <summary>
        /// Keeps the part of the label before the first " - ", so "Ultra - the maps sharper still
        /// (strong PCs)" becomes "Ultra". A label without the separator is returned whole.
        /// </summary>
        private static string ShortName(Quality q) { return q.Label.Split(new[] { " - " }, StringSplitOptions.None)[0]; }

        // Which choices the chosen renderer actually uses; the rest are greyed,
        // and the note beneath says why.
        private void ShowRenderer()
        {
            // With no selection (index -1), ChosenRenderer falls back to the first entry, "auto".
            string r = ChosenRenderer;
            bool dxvk = _s.DxvkDraws(r);
            bool sync = _s.SyncAndFilterWork(r);
            _cutouts.Enabled = dxvk;
            // Anti-aliasing is allowed under Direct3D 9 only when the settings report D3d9Aa.
            // Otherwise it follows DXVK alone.
            _aa.Enabled = dxvk || (r == "d3d9" && _s.D3d9Aa);
            _vsync.Enabled = sync;
            _filter.Enabled = _s.FilterWorks(r);
            // Direct3D 9 gets its own wording when vsync and filtering work under it. Direct3D 8,
            // or Direct3D 9 without that support, gets the general greyed-out note. Any other
            // renderer shows a description of the last session, built from _s.Last.
            _lastNote.Text = r == "d3d9" && sync
                ? (_s.D3d9Aa
                    ? "With Direct3D 9, smooth leaves need Vulkan; anti-aliasing, vsync, texture filtering and the frame limit work."
                    : "With Direct3D 9, anti-aliasing and smooth leaves need Vulkan; vsync, texture filtering and the frame limit work.")
                : (r == "windows" || r == "d3d9")
                    ? "With " + (r == "windows" ? "Windows Direct3D 8" : "Direct3D 9") + " the greyed settings do not apply (they need Vulkan); the frame limit still works."
                    : LastRenderer.Describe(_s.Last.renderer, _s.Last.windows);
        }

        // One click: look at the machine and pick the choices on this page that
        // suit it, the graphics card choice included.
        private void BestForPc()
        {
            // Collects short names of what was changed, for the note written at the end.
            var done = new List<string>();
            if (_s.HasDxvk)
            {
                int q = Array.FindIndex(Quality.All, x => x.Id == _recommended);
                // Setting SelectedIndex runs FillPreset through the Quality handler only when the
                // index actually changes. The explicit call also restores the preset when the
                // player had already picked it and then edited its controls.
                if (q >= 0) { _quality.SelectedIndex = q; FillPreset(); done.Add(ShortName(Quality.All[q]) + " quality"); }
            }
            // The texture combo has no ToCustom handler, so this change leaves the quality level
            // as it is.
            int t = Array.FindIndex(TextureOpts, o => o.Item1 == _recTextures);
            if (t >= 0) { _textures.SelectedIndex = t; done.Add(TextureOpts[t].Item2.Split(new[] { " - " }, StringSplitOptions.None)[0] + " textures"); }
            // The graphics card choice is only offered, and so only changed, when the constructor
            // added its row.
            if (_gpuRow) { _gpu.Checked = true; done.Add("the graphics card"); }

            _bestNote.ForeColor = Art.Ink;
            _bestNote.Text = "Set: " + string.Join(", ", done) + ". Save keeps it."
                + (_s.HasDxvk ? "" : " The Vulkan files are missing - Repair brings back the quality settings.");
        }

        // Self-drawn checkbox in the gold look of the rest of the page.
        private sealed class GoldCheck : CheckBox
        {
            /// <summary>
            /// UserPaint together with OnPaint replaces the system drawing.
            /// SupportsTransparentBackColor lets the Transparent back colour given in Check show
            /// the form's gradient behind it.
            /// </summary>
            public GoldCheck()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                OnPaintBackground(e);
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // The box is sized from the font but never smaller than 10 pixels. A 20-pixel font
                // height gives a 17-pixel box.
                float box = Math.Max(10f, Font.Height * 0.85f);
                float y = (Height - box) / 2f;
                // A disabled box is drawn in grey instead of gold, which is how ShowRenderer's
                // greyed settings look on the page.
                Color gold = Enabled ? Art.Gold : Color.FromArgb(90, 100, 110);
                Color ink = Enabled ? ForeColor : Color.FromArgb(110, 120, 130);

                using (var fill = new SolidBrush(Art.BoxBack)) g.FillRectangle(fill, 1, y, box, box);
                using (var frame = new Pen(gold, Math.Max(1f, box / 12f))) g.DrawRectangle(frame, 1, y, box, box);
                if (Checked)
                    using (var tick = new Pen(gold, Math.Max(2f, box / 6f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(tick, new[] {
                            new PointF(1 + box * 0.22f, y + box * 0.52f),
                            new PointF(1 + box * 0.42f, y + box * 0.72f),
                            new PointF(1 + box * 0.80f, y + box * 0.28f) });

                // The text starts 8 pixels past the box. A text too long for the width is cut with
                // an ellipsis rather than wrapped.
                var rect = new Rectangle((int)(box + 8), 0, Width - (int)(box + 8), Height);
                TextRenderer.DrawText(g, Text, Font, rect, ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, rect);
            }
        }

        /// <summary>
        /// Created with the form itself, before the constructor body runs, so every method may use
        /// them. A combo that is never placed simply stays empty.
        /// </summary>
        private readonly ComboBox _screen = Combo(), _quality = Combo(), _renderer = Combo(),
            _aa = Combo(), _filter = Combo(), _fps = Combo(), _bgFps = Combo(),
            _fov = Combo(), _textSize = Combo(), _away = Combo();
        private readonly Label _lastNote = Note();
        private readonly CheckBox _dpi = Check("Keep the game sharp on scaled screens (125% / 150%)"),
            _vsync = Check("Vertical sync (no tearing)"), _cutouts = Check("Smooth leaves and fences"),
            _shadows = Check("Shadows"), _detail = Check("Detail textures"),
            _close = Check("Close the launcher when the game starts"),
            _gpu = Check("Draw with the graphics card, not the integrated graphics");
        private readonly Label _bestNote = Note();
        private readonly ComboBox _textures = Combo();
        /// <summary>
        /// Each entry is a section title and its design-unit y. OnPaint draws them rather than
        /// using Label controls.
        /// </summary>
        private readonly List<(string, int)> _sections = new List<(string, int)>();   // section titles, painted in code

        public SettingsForm(GameSettings s, float k, string dir)
        {
            // Never taller than the screen's working area, so the buttons at the
            // bottom stay on it.
            try
            {
                Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
                // Caps the scale so that 944 design units take at most 95% of the working area.
                // For example, a working area 1040 pixels high with k = 1.25 gives 988 / 944,
                // about 1.047. If the screen lookup throws, the passed k is kept.
                k = Math.Min(k, area.Height * 0.95f / DesignH);
            }
            catch { }
            _s = s;
            _k = k;
            _dir = dir;
            Text = "Settings";
            // Stays set until the end of the constructor, because handlers attached halfway
            // through would otherwise react to the values loaded after them.
            _setting = true;
            FormBorderStyle = FormBorderStyle.None;                       // our own skin, like the window
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Art.FormBack;
            ForeColor = Art.Ink;
            DoubleBuffered = true;
            Font = new Font(SafeFamily("Segoe UI"), 13f * k, GraphicsUnit.Pixel);
            ClientSize = new Size((int)(DesignW * k), (int)(DesignH * k));
            // The hardware is probed once per dialog. Both the quality and texture recommendations
            // come from it, and BestForPc reuses them.
            Hardware.Info hw = Hardware.Get();
            _recommended = Quality.Recommend(hw);
            // Under Wine the probe reads whatever adapter Wine reports, so the
            // texture recommendation stays at standard there.
            _recTextures = ClientLayout.Wine
                ? "standard"
                : Manifest.RecommendTier(hw.Card, hw.Integrated, hw.VideoMemory, hw.SystemMemory);

            // Layout runs top to bottom in design units. Every Row, Section and Place call moves y
            // down, so inserting a control shifts everything below it.
            int y = 56;
            Section("THIS PC", ref y);
            var info = Note();
            info.ForeColor = Art.Ink;                                // the predictions are the whole point of this box
            info.Text = hw + ". Suits this PC: " + ShortName(Quality.All.First(q => q.Id == _recommended))
                      + " quality, " + TextureOpts.First(o => o.Item1 == _recTextures).Item2.Split(new[] { " - " }, StringSplitOptions.None)[0] + " textures.";
            Place(info, 28, y, 464, 36);
            y += 38;
            var best = Btn("Best settings for this PC", (o, e) => BestForPc());
            Place(best, 28, y, 210, 32);
            Place(_bestNote, 248, y, 248, 34);
            y += 40;
            // The adapter row is a question only of the machine, not of DXVK, so
            // it lives up here rather than in the Vulkan block below.
            _gpuRow = hw.TwoAdapters && s.GpuSupported;
            // Only machines with two adapters, and settings that support the choice, get the row.
            // Save leaves _s.Gpu untouched otherwise.
            if (_gpuRow)
            {
                // The checkbox shows only whether the stored value is 2. Save keeps other values
                // when it is left unchecked.
                _gpu.Checked = s.Gpu == 2;
                Place(_gpu, 28, y, 464, 26);
                y += 30;
            }
            // Last session in words.
            Place(_lastNote, 28, y, 464, 36);
            y += 48;

            Section("DISPLAY", ref y);
            var modes = ScreenMode.All();
            foreach (var m in modes) _screen.Items.Add(m.Label);
            // A stored screen id that is missing from the list gives -1, which Math.Max turns into
            // the first mode.
            _screen.SelectedIndex = Math.Max(0, modes.FindIndex(m => m.Id == s.Screen));
            Row("Display", _screen, ref y);
            // Nearest, not FindIndex: a value the list does not contain would
            // otherwise land on item 0 and then be saved back over what the player had.
            foreach (var o in FovOpts) _fov.Items.Add(o.Item2);
            _fov.SelectedIndex = Nearest(FovOpts, s.FieldOfView);
            foreach (var o in TextSizeOpts) _textSize.Items.Add(o.Item2);
            _textSize.SelectedIndex = Nearest(TextSizeOpts, s.TextSize);
            foreach (var o in AwayOpts) _away.Items.Add(o.Item2);
            // the index is 0 or 1 already and Nearest is an absolute distance,
            // which is the wrong question for a two-value list
            _away.SelectedIndex = s.MinimizeOnDeactivate ? 0 : 1;
            Row("Field of view", _fov, ref y);
            Row("Text size", _textSize, ref y);
            Row("On switching away", _away, ref y);
            // _dpi does not depend on the renderer, so it belongs above any gate.
            Place(_dpi, 28, y, 460, 26);
            y += 32;

            Section("GRAPHICS", ref y);
            // Without DXVK the Quality, anti-aliasing and filtering combos are never filled or
            // placed. Save skips their fields, so the stored values survive.
            if (s.HasDxvk)
            {
                foreach (var q in Quality.All)
                    _quality.Items.Add(q.Id == _recommended ? ShortName(q) + " - suits this PC" : q.Label);
                // The same Math.Max(0, FindIndex) pattern is used for the combos below: an unknown
                // stored value shows as the first option and is saved as that option.
                _quality.SelectedIndex = Math.Max(0, Array.FindIndex(Quality.All, q => q.Id == s.QualityId));
                Row("Quality", _quality, ref y);
            }

            // Same order as RendererOpts, since ChosenRenderer maps the index, not the text, back
            // to an id.
            _renderer.Items.AddRange(new object[] { "Automatic (recommended)", "Vulkan (DXVK) only",
                "Windows Direct3D 8 - if the game will not start", "Direct3D 9 - if the game will not start" });
            _renderer.SelectedIndex = Math.Max(0, Array.FindIndex(RendererOpts, o => o.Item1 == s.Renderer));
            Row("Drawn with", _renderer, ref y);

            // Texture resolution; the tier that suits this PC is marked.
            foreach (var o in TextureOpts)
                _textures.Items.Add(o.Item1 == _recTextures ? o.Item2.Split(new[] { " - " }, StringSplitOptions.None)[0] + " - suits this PC" : o.Item2);
            _textures.SelectedIndex = Math.Max(0, Array.FindIndex(TextureOpts, o => o.Item1 == s.Textures));
            Row("Textures", _textures, ref y);

            if (s.HasDxvk)
            {
                foreach (var o in AaOpts) _aa.Items.Add(o.Item2);
                _aa.SelectedIndex = Math.Max(0, Array.FindIndex(AaOpts, o => o.Item1 == s.Msaa));
                foreach (var o in FilterOpts) _filter.Items.Add(o.Item2);
                _filter.SelectedIndex = Math.Max(0, Array.FindIndex(FilterOpts, o => o.Item1 == s.Aniso));
                Row("Anti-aliasing", _aa, ref y);
                Row("Texture filtering", _filter, ref y);
            }
            foreach (var o in FpsOpts) _fps.Items.Add(o.Item2);
            _fps.SelectedIndex = Math.Max(0, Array.FindIndex(FpsOpts, o => o.Item1 == s.FpsLimit));
            foreach (var o in BgOpts) _bgFps.Items.Add(o.Item2);
            _bgFps.SelectedIndex = Math.Max(0, Array.FindIndex(BgOpts, o => o.Item1 == s.BackgroundFps));
            Row("Frame limit", _fps, ref y);
            Row("Behind other windows", _bgFps, ref y);

            // Vsync and smooth cutouts only get a row when the Vulkan files are present. Otherwise
            // a note takes their place.
            if (s.HasDxvk)
            {
                Place(_vsync, 28, y, 230, 26);
                Place(_cutouts, 268, y, 230, 26);
                y += 30;
            }
            else
            {
                var missing = Note();
                missing.Text = "The Vulkan files (d3d9.dll, dxvk.conf) are missing - press Repair.";
                Place(missing, 28, y, 460, 26);
                y += 30;
            }
            Place(_shadows, 28, y, 230, 26);
            Place(_detail, 268, y, 230, 26);
            y += 38;

            if (s.HasDxvk)
            {
                // Handlers are attached only after every combo has its first value, so the initial
                // selections do not fire them. The checkboxes are loaded below, while _setting
                // still blocks ToCustom.
                _quality.SelectedIndexChanged += (o, e) => FillPreset();
                // A hand change to any of a preset's settings turns the level to Custom.
                foreach (var c in new[] { _aa, _filter, _fps })
                    c.SelectedIndexChanged += (o, e) => ToCustom();
                foreach (var c in new[] { _vsync, _cutouts, _shadows, _detail })
                    c.CheckedChanged += (o, e) => ToCustom();
            }
            // Attached for every build. The initial state is shown by the explicit ShowRenderer
            // call at the end of the constructor.
            _renderer.SelectedIndexChanged += (o, e) => ShowRenderer();

            Section("LAUNCHER", ref y);
            Place(_close, 28, y, 460, 26);
            y += 38;

            // Loaded straight into the checkboxes: FillPreset only runs on a change
            // of the Quality box, which never changes when this window opens on Custom.
            _dpi.Checked = s.DpiAware;
            _vsync.Checked = s.VSync;
            _cutouts.Checked = s.SmoothCutouts;
            _shadows.Checked = s.Shadows;
            _detail.Checked = s.DetailTextures;
            _close.Checked = s.CloseOnStart;

            // Opens the folder through the shell. Any failure to start it is ignored.
            Button folder = Btn("Open game folder", (o, e) =>
            {
                try { Process.Start(new ProcessStartInfo(_dir) { UseShellExecute = true }); } catch { }
            });
            Button repair = Btn("Repair (Full Check)", (o, e) =>
            {
                // Repair discards edits: the dialog returns Cancel and Save is not called.
                RepairAsked = true;
                DialogResult = DialogResult.Cancel;
            });
            Button ok = Btn("Save", (o, e) => { Save(); DialogResult = DialogResult.OK; });
            Button cancel = Btn("Cancel", (o, e) => DialogResult = DialogResult.Cancel);
            Place(folder, 28, y, 140, 34);
            Place(repair, 176, y, 150, 34);
            Place(ok, 334, y, 82, 34);
            Place(cancel, 424, y, 80, 34);
            ok.FlatAppearance.BorderColor = Art.Gold;
            AcceptButton = ok;
            CancelButton = cancel;

            MouseDown += (o, e) =>
            {
                // 0x00A1 is WM_NCLBUTTONDOWN and 2 is HTCAPTION, so Windows treats the press as a
                // drag on a title bar. Releasing the capture first lets that message take over the
                // mouse.
                if (e.Button == MouseButtons.Left) { try { ReleaseCapture(); SendMessage(Handle, 0x00A1, (IntPtr)2, IntPtr.Zero); } catch { } }
            };
            // Applies the greying and the note for the stored renderer before the form is shown.
            ShowRenderer();
            _setting = false;
            Shown += (o, e) => ActiveControl = ok;     // the Display combo kept it: Enter on first open changed the resolution
        }

        private void FillPreset()
        {
            // Reached only through the Quality box or BestForPc, so the combo is already filled.
            var q = Quality.All[Math.Max(0, _quality.SelectedIndex)];
            if (q.Id == "custom") return;
            // Blocks ToCustom while the preset's own values go into the controls. Without it, the
            // first change would move the level straight to Custom.
            _setting = true;
            _aa.SelectedIndex = Math.Max(0, Array.FindIndex(AaOpts, o => o.Item1 == q.Msaa));
            _filter.SelectedIndex = Math.Max(0, Array.FindIndex(FilterOpts, o => o.Item1 == q.Aniso));
            _fps.SelectedIndex = Math.Max(0, Array.FindIndex(FpsOpts, o => o.Item1 == q.FpsLimit));
            _vsync.Checked = q.VSync;
            _cutouts.Checked = q.SmoothCutouts;
            _shadows.Checked = q.Shadows;
            _detail.Checked = q.Detail;
            _setting = false;
        }

        // A hand change to a preset's settings makes the level 'Custom'; the
        // preset's own filling in is not the player and is skipped.
        private void ToCustom()
        {
            // The count check covers builds without DXVK, where the Quality box stays empty and
            // has no last index to select.
            if (_setting || _quality.Items.Count == 0) return;   // not filled yet, or no Vulkan build at all
            // Selecting the last entry of Quality.All raises the Quality handler, and FillPreset
            // returns at once when that entry's Id is "custom".
            _quality.SelectedIndex = Quality.All.Length - 1;
        }

        private void Save()
        {
            // Reads a fresh ScreenMode.All() by the combo index, so it relies on the list having
            // the same order as when the combo was filled.
            _s.Screen = ScreenMode.All()[Math.Max(0, _screen.SelectedIndex)].Id;
            _s.DpiAware = _dpi.Checked;
            _s.CloseOnStart = _close.Checked;
            _s.Shadows = _shadows.Checked;
            _s.DetailTextures = _detail.Checked;
            _s.Renderer = ChosenRenderer;   // not the displayed label
            _s.FpsLimit = FpsOpts[Math.Max(0, _fps.SelectedIndex)].Item1;
            _s.BackgroundFps = BgOpts[Math.Max(0, _bgFps.SelectedIndex)].Item1;
            _s.FieldOfView = FovOpts[Math.Max(0, _fov.SelectedIndex)].Item1;
            _s.TextSize = TextSizeOpts[Math.Max(0, _textSize.SelectedIndex)].Item1;
            // Index 0 of AwayOpts holds 1, meaning minimise, so only "Keep the game showing" saves
            // false.
            _s.MinimizeOnDeactivate = AwayOpts[Math.Max(0, _away.SelectedIndex)].Item1 != 0;
            // Checked stores 2. Unchecked turns a stored 2 into 0 and leaves any other value as it
            // was. Example: a stored 1 stays 1 when the box is left clear.
            if (_gpuRow) _s.Gpu = _gpu.Checked ? 2 : (_s.Gpu == 2 ? 0 : _s.Gpu);
            // Saved now, but applied when play is pressed.
            string t = TextureOpts[Math.Max(0, _textures.SelectedIndex)].Item1;
            // Only a real change is written and flagged, so reopening and saving with the same
            // tier does not set TexturesChanged.
            if (t != _s.Textures) { _s.Textures = t; TexturesChanged = true; }
            // The anti-aliasing, filtering, vsync and cutout controls were only loaded when DXVK
            // exists, so they are only read back then.
            if (_s.HasDxvk)
            {
                _s.Msaa = AaOpts[Math.Max(0, _aa.SelectedIndex)].Item1;
                _s.Aniso = FilterOpts[Math.Max(0, _filter.SelectedIndex)].Item1;
                _s.VSync = _vsync.Checked;
                _s.SmoothCutouts = _cutouts.Checked;
                // 'Custom' has no water quality - the value stays what it is.
                var q = Quality.All[Math.Max(0, _quality.SelectedIndex)];
                if (q.Id != "custom") _s.Water = q.Water;
                // When the level is Custom, the first entry of Quality.All whose Matches accepts
                // the settings just written is saved in its place. A hand-made combination that
                // equals a preset is therefore stored under that preset's id. If none matches, the
                // id stays the one selected.
                _s.QualityId = q.Id != "custom" ? q.Id : (Quality.All.FirstOrDefault(x => x.Matches(_s)) ?? q).Id;
            }
            // A failed write is reported, but the Save handler still closes the dialog with OK.
            try { _s.Save(); }
            catch (Exception ex) { MessageBox.Show(this, "Could not save: " + ex.Message, Text); }
        }

        /// <summary>
        /// Converts design units to pixels by truncating each scaled value, then adds the control
        /// to the form. Every control on the page goes through here.
        /// </summary>
        private void Place(Control c, float x, float y, float w, float h)
        {
            // The (int) cast drops fractions. At k = 1.047, x = 28 becomes 29 pixels.
            c.SetBounds((int)(x * _k), (int)(y * _k), (int)(w * _k), (int)(h * _k));
            Controls.Add(c);
        }

        private void Row(string label, Control c, ref int y)
        {
            var l = new Label { Text = label, ForeColor = Art.Ink, TextAlign = ContentAlignment.MiddleLeft, AutoSize = false, BackColor = Color.Transparent };
            Place(l, 28, y, 150, 28);
            Place(c, 180, y, 312, 28);
            y += 36;
            // A wider drop-down, so the long labels show in full.
            if (c is ComboBox selection) selection.DropDownWidth = (int)(400 * _k);
        }

        /// <summary>
        /// Records the title and where to draw it, and reserves 34 design units for it. OnPaint
        /// puts the text 4 units and the rule 26 units below the recorded y.
        /// </summary>
        private void Section(string t, ref int y) { _sections.Add((t, y)); y += 34; }

        private static ComboBox Combo()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                BackColor = Art.BoxBack, ForeColor = Art.Ink };
        }
        // GoldCheck rather than the stock checkbox, to match the gold and dark look
        private static CheckBox Check(string t)
        {
            return new GoldCheck { Text = t, ForeColor = Art.Ink, BackColor = Color.Transparent };
        }
        // Muted letters, readable on the dark page
        private static Label Note()
        {
            return new Label { ForeColor = Art.Muted, BackColor = Color.Transparent, AutoSize = false, TextAlign = ContentAlignment.TopLeft };
        }

        private Button Btn(string t, EventHandler click)
        {
            var b = new Button { Text = t, FlatStyle = FlatStyle.Flat, BackColor = Art.ButtonBack,
                ForeColor = Art.Ink, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Art.Edge;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(70, 60, 34);
            b.Click += click;
            return b;
        }

        private static FontFamily SafeFamily(string n)
        {
            try { return new FontFamily(n); } catch { return FontFamily.GenericSansSerif; }
        }

        /// <summary>
        /// Paints, from the bottom up: the vertical background gradient, the 40-unit header band,
        /// the gold frame and header rule, the title, then one title and faint rule per recorded
        /// section.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Art.Quality(g);
            // one pixel short on the right and bottom, so the gold frame line
            // stays inside the form
            var rect = new RectangleF(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            // An angle of 90 degrees runs the gradient from top to bottom, lighter at the top.
            using (var back = new LinearGradientBrush(rect, Color.FromArgb(24, 23, 28), Color.FromArgb(10, 10, 13), 90f))
                g.FillRectangle(back, rect);
            using (var head = new LinearGradientBrush(new RectangleF(0, 0, rect.Width, 40 * _k), Color.FromArgb(34, 26, 16), Color.FromArgb(12, 10, 8), 90f))
                g.FillRectangle(head, 0, 0, rect.Width, 40 * _k);
            using (var line = new Pen(Art.Gold, 2f * _k))
            {
                // Inset by _k, so the pen of width 2 * _k, centred on the path, stays inside the
                // form's edge.
                g.DrawRectangle(line, _k, _k, rect.Width - 2 * _k, rect.Height - 2 * _k);
                g.DrawLine(line, 0, 40 * _k, rect.Width, 40 * _k);
            }
            using (var f = new Font(Art.DisplayBold, 16f * _k, GraphicsUnit.Pixel))
            using (var b = new SolidBrush(Art.Gold))
                g.DrawString("SETTINGS", f, b, 22 * _k, 9 * _k);

            // Section y values are in design units and scaled here, so they line up with the
            // controls placed at the same y.
            foreach (var sec in _sections)
            {
                using (var f = new Font(Art.DisplayBold, 13f * _k, GraphicsUnit.Pixel))
                using (var b = new SolidBrush(Art.Gold))
                    g.DrawString(sec.Item1, f, b, 24 * _k, (sec.Item2 + 4) * _k);
                using (var line = new Pen(Color.FromArgb(110, Art.Gold), 1f * _k))
                    g.DrawLine(line, 24 * _k, (sec.Item2 + 26) * _k, rect.Width - 24 * _k, (sec.Item2 + 26) * _k);
            }
        }
    }
}
