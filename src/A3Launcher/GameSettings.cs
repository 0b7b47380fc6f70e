/*
 * Holds the launcher and game options for one client folder and maps each to the file that owns
 * it: launcher choices in user.ini, renderer options in dxvk.conf, game and add-on options in
 * setup.ini. The constructor loads everything, clamping bad values and repairing presets. Save
 * writes all three files and ends in ApplyScreen, which writes the screen mode and frame cap.
 * Options that depend on the add-on DLL are found by searching it for text markers, cached per
 * instance. Start launches the game.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using A3Update;
using System.Text;

namespace A3Launcher
{
    sealed class GameSettings
    {
        readonly string _dir;
        string UserIni => ClientLayout.UserIni(_dir);
        string SetupIni => Path.Combine(_dir, "setup.ini");
        string Dxvk => ClientLayout.Dxvk(_dir);

        /// <summary>
        /// Any other renderer value read from setup.ini falls back to auto.
        /// </summary>
        public static readonly string[] Renderers = { "auto", "dxvk", "windows", "d3d9" };

        public string Screen = "fit-stretch";
        public bool DpiAware = true;
        public bool CloseOnStart = true;
        public string Textures = "standard";

        public int Msaa;          // 0-8: swapchain MSAA
        public int Aniso = -1;    // -1 game decides, 0 off, 2 / 4 / 8 / 16
        public int FpsLimit;      // 0 means no limit
        public bool VSync = true;
        public bool Shadows = true;
        public bool DetailTextures = true;
        public bool Water = true;
        public bool SmoothCutouts;
        public string QualityId = Quality.Default; // the current preset, with "custom" for anything off the list
        public string Renderer = "auto";            // which component draws the game
        /// <summary>What the last start recorded about its renderer, and whether it ran on the Windows one.</summary>
        public (string renderer, bool windows) Last;
        /// <summary>
        /// Either a d3d9.dll in the folder or an existing dxvk.conf counts as DXVK being present;
        /// the disk is checked on every use.
        /// </summary>
        public bool HasDxvk => File.Exists(Path.Combine(_dir, "d3d9.dll")) || File.Exists(Dxvk);
        /// <summary>True if DXVK is the piece that does the drawing under the given renderer.</summary>
        public bool DxvkDraws(string renderer) => HasDxvk
            && (renderer == "dxvk" || (renderer != "windows" && renderer != "d3d9"
                && !(Last.renderer == "windows" && Last.windows)));
        public int BackgroundFps = 15;
        public int FieldOfView = 100;        // degrees, as the game shows it
        public int TextSize = 100;           // percent
        public bool MinimizeOnDeactivate = true;

        /// <summary>
        /// Loading starts at once, and Load may itself write files when it picks or repairs a
        /// preset.
        /// </summary>
        public GameSettings(string dir)
        {
            _dir = dir;
            Load();
        }

        /// <summary>Whether the running component understands the d3d9 draw options.</summary>
        public bool D3d9Options
        {
            // Computed on first use and cached for this instance's lifetime, so a DLL replaced
            // later is seen only by a new GameSettings.
            get => _d3d9Opts ?? (_d3d9Opts = DllHas(AddonDll, "d3d9 options: V-Sync")).Value;
        }
        string AddonDll => ClientLayout.GameD3d8IsA3hd(_dir)
            ? Path.Combine(_dir, "D3D8.dll")
            : Path.Combine(ClientLayout.BinDir(_dir), "a3hd.dll");

        /// <summary>Whether the running component offers anti-aliasing under Direct3D 9.</summary>
        public bool D3d9Aa
        {
            get => _d3d9Aa ?? (_d3d9Aa = DllHas(AddonDll, "anti-aliasing (Direct3D 9)")).Value;
        }

        /// <summary>
        /// Looks for the ASCII bytes of text anywhere in the file by matching the first byte, then
        /// the rest; the loop bound keeps a match from running past the end. A missing or
        /// unreadable file gives false.
        /// </summary>
        static bool DllHas(string path, string text)
        {
            try
            {
                if (!File.Exists(path)) return false;
                byte[] data = File.ReadAllBytes(path);
                byte[] n = Encoding.ASCII.GetBytes(text);
                for (int i = 0; i + n.Length <= data.Length; i++)
                {
                    if (data[i] != n[0]) continue;
                    int k = 1;
                    while (k < n.Length && data[i + k] == n[k]) k++;
                    if (k == n.Length) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Whether vsync and filtering take effect under the given renderer.</summary>
        public bool SyncAndFilterWork(string renderer) => DxvkDraws(renderer) || (renderer == "d3d9" && D3d9Options);
        /// <summary>Whether the running component forces anisotropic filtering under every renderer.</summary>
        public bool AnisoEverywhere
        {
            get => _anisoAll ?? (_anisoAll = DllHas(AddonDll, "(Anisotropy=")).Value;
        }

        /// <summary>Whether the current renderer does anything with it.</summary>
        public bool FilterWorks(string renderer) => SyncAndFilterWork(renderer) || AnisoEverywhere;

        /// <summary>The graphics card the game is asked to draw with, 0 to 2.</summary>
        public int Gpu = 0;
        /// <summary>Whether the A3HD in this folder knows about this option.</summary>
        public bool GpuSupported
        {
            get => _gpuOk ?? (_gpuOk = DllHas(AddonDll, "gpu: Gpu=")).Value;
        }
        bool? _d3d9Aa, _d3d9Opts, _gpuOk, _anisoAll;

        int SetupInt(string key, int dflt)
        {
            int v;
            // The default goes in as a string, so a missing key parses back to dflt; a value that
            // is not a plain integer, such as "1.5", also gives dflt.
            return int.TryParse(IniFile.Get(SetupIni, "A3Crazy", key, dflt.ToString(CultureInfo.InvariantCulture)),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : dflt;
        }

        int DxvkInt(string key, int dflt)
        {
            int v;
            return int.TryParse(DxvkConf.Get(Dxvk, key, dflt.ToString(CultureInfo.InvariantCulture)),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : dflt;
        }

        void Load()
        {
            Screen = IniFile.Get(UserIni, "Launcher", "Screen", "fit-stretch");
            if (!ScreenMode.All().Any(m => m.Id == Screen)) Screen = "fit-stretch";

            // a client that has never been launched has no window mode yet, so default it to the full screen
            bool freshClient = IniFile.Get(UserIni, "Launcher", "FullHd", "") == "";
            DpiAware = IniFile.Get(UserIni, "Launcher", "DpiAware", "1") != "0";
            CloseOnStart = IniFile.Get(UserIni, "Launcher", "CloseOnStart", "1") != "0";
            Textures = IniFile.Get(UserIni, "Launcher", "Textures", "standard").Trim().ToLowerInvariant();
            if (Array.IndexOf(Manifest.Tiers, Textures) < 0) Textures = "standard";
            Last = LastRenderer.Read(_dir);
            Renderer = IniFile.Get(SetupIni, "A3Crazy", "Renderer", "auto").Trim().ToLowerInvariant();
            if (Array.IndexOf(Renderers, Renderer) < 0) Renderer = "auto";
            // Background frame rate is held at 0 or more, field of view at 80 to 140 (60 becomes
            // 80), text size at 100 to 150, and a card number outside 0 to 2 resets to 0.
            BackgroundFps = Math.Max(0, SetupInt("BackgroundFps", 15));
            FieldOfView = Math.Min(140, Math.Max(80, SetupInt("FieldOfView", 100)));
            TextSize = Math.Min(150, Math.Max(100, SetupInt("TextSize", 100)));
            MinimizeOnDeactivate = SetupInt("MinimizeOnDeactivate", 1) != 0;
            Gpu = SetupInt("Gpu", 0);
            if (Gpu < 0 || Gpu > 2) Gpu = 0;

            Msaa = DxvkInt("d3d9.forceSwapchainMSAA", 0);
            Aniso = DxvkInt("d3d9.samplerAnisotropy", -1);
            // DXVK's own limit first, else the add-on's FrameCap
            FpsLimit = DxvkInt("d3d9.maxFrameRate", 0);
            // Example: maxFrameRate 0 and FrameCap 144 give 144 here, which the next check clears
            // if user.ini records 144 as AutoFrameCap.
            if (FpsLimit <= 0) FpsLimit = Math.Max(0, SetupInt("FrameCap", 0));
            // a cap the launcher set on its own is not a limit the person chose
            if (FpsLimit > 0
                && IniFile.Get(UserIni, "Launcher", "AutoFrameCap", "")
                    == FpsLimit.ToString(CultureInfo.InvariantCulture))
                FpsLimit = 0;
            VSync = DxvkInt("d3d9.presentInterval", 1) != 0;
            SmoothCutouts = DxvkConf.Get(Dxvk, "d3d9.forceSampleRateShading", "False")
                .Equals("True", StringComparison.OrdinalIgnoreCase);

            Shadows = IniFile.Get(SetupIni, "A3Options", "Show_Shadow_On_Off", "1") != "0";
            DetailTextures = IniFile.Get(SetupIni, "A3Options", "Detail_Texture_On_Off", "1") != "0";
            Water = IniFile.Get(SetupIni, "A3Crazy", "Water", "1").Trim() != "0";

            string stored = IniFile.Get(UserIni, "Launcher", "Quality", "");
            if (stored == "" || Array.IndexOf(Quality.Old, stored) >= 0)
            {
                // no preset yet, or one with an old name: pick one for this hardware and write it
                QualityId = Quality.Recommend(Hardware.Get());
                // Applies the whole preset, water included, and saves at once, which also writes
                // the screen settings; a failed write is ignored so loading still completes.
                Quality.All.First(x => x.Id == QualityId).ApplyTo(this);
                try { Save(); } catch { }
            }
            else
            {
                QualityId = Quality.All.Any(x => x.Id == stored) ? stored : "custom";
                // a preset whose values in the files have drifted is written again; a different water setting makes it custom
                Quality q = Quality.All.FirstOrDefault(x => x.Id == QualityId);
                // Runs only with DXVK present; ApplyLayer and Save put the preset's values back
                // into the files.
                if (q != null && QualityId != "custom" && HasDxvk && !q.MatchesLayer(this))
                {
                    q.ApplyLayer(this);
                    try { Save(); } catch { }
                }
                // Water is checked after the rewrite because ApplyLayer leaves it alone: a medium
                // preset with water off loads as custom.
                if (q != null && QualityId != "custom" && Water != q.Water) QualityId = "custom";
            }

            if (freshClient)
            {
                // Overrides whatever mode was read; writing FullHd = 1 makes later loads no longer
                // fresh.
                Screen = "fit-stretch";
                try { IniFile.Set(UserIni, new[] { ("Launcher", "FullHd", "1"), ("Launcher", "Screen", Screen) }); }
                catch { }
            }
        }

        public void Save()
        {
            // user.ini is written every time; dxvk.conf only when DXVK is present and setup.ini
            // only when it already exists, so those two are never created here.
            IniFile.Set(UserIni, new[]
            {
                ("Launcher", "Screen", Screen),
                ("Launcher", "DpiAware", DpiAware ? "1" : "0"),
                ("Launcher", "CloseOnStart", CloseOnStart ? "1" : "0"),
                ("Launcher", "Quality", QualityId),
                ("Launcher", "Textures", Textures),
            });

            if (HasDxvk)
                DxvkConf.Set(Dxvk, new[]
                {
                    ("d3d9.forceSwapchainMSAA", Msaa.ToString(CultureInfo.InvariantCulture)),
                    ("d3d9.forceSampleRateShading", SmoothCutouts && Msaa > 0 ? "True" : "False"),
                    ("d3d9.samplerAnisotropy", Aniso.ToString(CultureInfo.InvariantCulture)),
                    ("d3d9.presentInterval", VSync ? "1" : "0"),
                });
            if (File.Exists(SetupIni))
            {
                IniFile.Set(SetupIni, new[]
                {
                    ("A3Options", "Show_Shadow_On_Off", Shadows ? "1" : "0"),
                    ("A3Options", "Detail_Texture_On_Off", DetailTextures ? "1" : "0"),
                    ("A3Crazy", "Renderer", Renderer),
                    ("A3Crazy", "BackgroundFps", BackgroundFps.ToString(CultureInfo.InvariantCulture)),
                    ("A3Crazy", "Water", Water ? "1" : "0"),
                    ("A3Crazy", "FieldOfView", FieldOfView.ToString(CultureInfo.InvariantCulture)),
                    ("A3Crazy", "TextSize", TextSize.ToString(CultureInfo.InvariantCulture)),
                    ("A3Crazy", "MinimizeOnDeactivate", MinimizeOnDeactivate ? "1" : "0"),
                });
            }
            // only a component that knows the d3d9 options gets its own VSync key
            if (File.Exists(SetupIni) && D3d9Options)
                IniFile.Set(SetupIni, new[] { ("A3Crazy", "VSync", VSync ? "1" : "0") });
            // the component's own anisotropy forcing: 0 leaves the game's setting,
            // 2-16 forces that level
            if (File.Exists(SetupIni))
            {
                // Aniso -1 and 0 both become 0 here; 16 stays 16.
                if (D3d9Options || AnisoEverywhere)
                    IniFile.Set(SetupIni, new[] { ("A3Crazy", "Anisotropy",
                        (Aniso >= 2 ? Aniso : 0).ToString(CultureInfo.InvariantCulture)) });
            }
            // the graphics card, only for a component that knows the key
            if (File.Exists(SetupIni) && GpuSupported)
                IniFile.Set(SetupIni, new[] { ("A3Crazy", "Gpu", Gpu.ToString(CultureInfo.InvariantCulture)) });
            // Called last because the frame cap and screen mode are written only there; Save
            // itself never writes FpsLimit.
            ApplyScreen();
        }

        /// <summary>
        /// An unknown Screen id gives the first mode, fit-stretch.
        /// </summary>
        public ScreenMode Mode => ScreenMode.All().FirstOrDefault(m => m.Id == Screen) ?? ScreenMode.All()[0];

        /// <summary>
        /// A3HD reads the window mode from setup.ini itself at every start, so the screen mode and the frame cap go
        /// there as well.
        /// </summary>
        public void ApplyScreen()
        {
            // Reread so a start recorded since Load counts when deciding whether DXVK draws.
            Last = LastRenderer.Read(_dir);
            // DXVK holds the limit only while it draws, and not under Wine
            bool dxvkDraws = DxvkDraws(Renderer) && !ClientLayout.Wine;
            string cap = FpsLimit.ToString(CultureInfo.InvariantCulture);
            if (HasDxvk)
                DxvkConf.Set(Dxvk, new[] { ("d3d9.maxFrameRate", dxvkDraws ? cap : "0") });

            if (!File.Exists(SetupIni)) return;
            ScreenMode mode = Mode;
            int frameCap = FrameCapFor(FpsLimit, VSync, dxvkDraws, Renderer == "d3d9" && D3d9Options, Hardware.Get().Refresh);
            IniFile.Set(SetupIni, new[]
            {
                ("A3Crazy", "Display", mode.Display),
                ("A3Crazy", "Aspect", mode.Aspect),
                // the component's cap for every case DXVK does not hold
                ("A3Crazy", "FrameCap", frameCap.ToString(CultureInfo.InvariantCulture)),
            });
            // remember a cap the launcher chose by itself, so it is not read back as the person's limit
            try { IniFile.Set(UserIni, new[] { ("Launcher", "AutoFrameCap",
                frameCap > 0 && FpsLimit <= 0 ? frameCap.ToString(CultureInfo.InvariantCulture) : "") }); }
            catch { }
        }

        /// <summary>
        /// The A3HD frame cap: none while DXVK draws, the person's limit if one is set, otherwise the screen's
        /// refresh rate under vsync (60 if the rate is implausible), unless the component syncs by itself.
        /// </summary>
        internal static int FrameCapFor(int fpsLimit, bool vsync, bool dxvkDraws, bool d3d9OwnVsync, int refresh)
        {
            // Examples: DXVK drawing gives 0; a limit of 90 gives 90; no limit, vsync on, no own
            // sync and a 144 Hz reading give 144; a reading of 0 or 500 gives 60; vsync off gives
            // 0.
            if (dxvkDraws) return 0;
            if (fpsLimit > 0) return fpsLimit;
            if (!vsync || d3d9OwnVsync) return 0;
            return refresh >= 30 && refresh <= 360 ? refresh : 60;
        }

        public string Exe => Path.Combine(_dir, "A3Client.exe");

        public void Start(string exe)
        {
            // EnvironmentVariables takes effect only with UseShellExecute off; the game runs in
            // its own folder.
            var si = new ProcessStartInfo(exe, GameStart.LaunchWord)
            {
                WorkingDirectory = _dir,
                UseShellExecute = false
            };
            if (DpiAware)
                si.EnvironmentVariables["__COMPAT_LAYER"] = "HighDpiAware";
            ClientLayout.Apply(si, _dir);
            // A failure to start the process throws to the caller.
            Process.Start(si);
        }
    }
}
