// The launcher's own parts: its config, the game's settings files, the presets, the settings
// dialog's Save and the install and key dialogs. The forms run under Xvfb.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using A3Launcher;
using A3Update;
using Xunit;

namespace A3Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// Reads a private instance field by reflection, so the tests can drive the dialog's
        /// controls directly.
        /// </summary>
        private static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// Single throws unless exactly one button on the form carries this text.
        /// </summary>
        private static Button Press(Form f, string text)
        {
            var b = f.Controls.OfType<Button>().Single(x => x.Text == text);
            b.PerformClick();
            return b;
        }

        /// <summary>
        /// A minimal client folder: setup.ini with both sections and a field of view of 60, and a
        /// dxvk.conf whose only line is a commented-out presentInterval.
        /// </summary>
        private static TempDir Client()
        {
            var t = new TempDir();
            t.Write("setup.ini", "[A3Options]\r\n[A3Crazy]\r\nFieldOfView=60\r\n");
            t.Write("bin/dxvk.conf", "# d3d9.presentInterval = 1\r\n");
            return t;
        }

        [Fact]
        public void AFreshClientGetsThePresetForThisPcWrittenToItsFiles()
        {
            using (var t = Client())
            {
                // Building GameSettings on a fresh folder picks the recommended preset and writes
                // it into the user ini, dxvk.conf and setup.ini at once. FieldOfView comes out as
                // 80, not the 60 already in setup.ini.
                var s = new GameSettings(t.Root);
                Assert.Equal("low", s.QualityId);        // no graphics card is detected here
                Assert.Equal(80, s.FieldOfView);
                Assert.Equal("1", IniFile.Get(ClientLayout.UserIni(t.Root), "Launcher", "FullHd"));
                Assert.Equal("low", IniFile.Get(ClientLayout.UserIni(t.Root), "Launcher", "Quality"));
                Assert.Equal("4", DxvkConf.Get(t["bin/dxvk.conf"], "d3d9.samplerAnisotropy", ""));
                // The commented presentInterval line has been replaced by a live value of 1.
                Assert.Equal("1", DxvkConf.Get(t["bin/dxvk.conf"], "d3d9.presentInterval", ""));
                Assert.Equal("60", DxvkConf.Get(t["bin/dxvk.conf"], "d3d9.maxFrameRate", ""));
                Assert.Equal("0", IniFile.Get(t["setup.ini"], "A3Options", "Detail_Texture_On_Off"));
                Assert.Equal("fit", IniFile.Get(t["setup.ini"], "A3Crazy", "Display"));
                // The low preset's 60 frame cap is held by DXVK here, so the add-on's FrameCap is
                // 0; the cap is kept in one of the two places only.
                Assert.Equal("0", IniFile.Get(t["setup.ini"], "A3Crazy", "FrameCap"));
            }
        }

        [Fact]
        public void SavedSettingsLoadBackAndDriftedPresetsAreRewritten()
        {
            using (var t = Client())
            {
                // Save writes the initialiser's values; a second GameSettings built from the same
                // folder must read them all back.
                var s = new GameSettings(t.Root) { Screen = "window", Renderer = "d3d9", FieldOfView = 120, CloseOnStart = false, Textures = "ultra" };
                s.Save();
                var back = new GameSettings(t.Root);
                Assert.Equal(("window", "d3d9", 120, false, "ultra"), (back.Screen, back.Renderer, back.FieldOfView, back.CloseOnStart, back.Textures));
                // Without DXVK drawing, the add-on holds the 60 of the low preset.
                Assert.Equal("60", IniFile.Get(t["setup.ini"], "A3Crazy", "FrameCap"));
                Assert.Equal("0", DxvkConf.Get(t["bin/dxvk.conf"], "d3d9.maxFrameRate", ""));

                // Editing dxvk.conf by hand away from the preset is undone on the next load: Msaa
                // reads 0 and the file is put back to 0.
                DxvkConf.Set(t["bin/dxvk.conf"], new[] { ("d3d9.forceSwapchainMSAA", "8") });
                Assert.Equal(0, new GameSettings(t.Root).Msaa);
                Assert.Equal("0", DxvkConf.Get(t["bin/dxvk.conf"], "d3d9.forceSwapchainMSAA", ""));
                // A setup.ini value that matches no preset makes the quality read as custom.
                IniFile.Set(t["setup.ini"], ("A3Crazy", "Water", "1"));
                Assert.Equal("custom", new GameSettings(t.Root).QualityId);
                // An unknown preset id falls back to low, and an unknown screen mode to
                // fit-stretch.
                IniFile.Set(ClientLayout.UserIni(t.Root), ("Launcher", "Quality", "balanced"), ("Launcher", "Screen", "nonsense"));
                var old = new GameSettings(t.Root);
                Assert.Equal(("low", "fit-stretch"), (old.QualityId, old.Screen));
            }
        }

        [Fact]
        public void PresetsAndFrameCapsFollowTheHardware()
        {
            // 1UL << 30 is one gibibyte, the unit for the memory sizes below.
            const ulong GB = 1UL << 30;
            // Local factory for hardware info: system memory defaults to 0 and the screen to 1920
            // by 1080.
            Hardware.Info H(string card, ulong vram, ulong ram = 0, bool integrated = false, int w = 1920, int h = 1080) =>
                new Hardware.Info { Card = card, VideoMemory = vram, SystemMemory = ram, Integrated = integrated, ScreenW = w, ScreenH = h };
            // An empty card name, an integrated card or 2 GB of system memory each give low even
            // with 8 GB of video memory. A system memory of 0 does not pull 3 GB down to low, and
            // 8 GB with 16 GB gives ultra at 2560 by 1440 but only high at 3840 by 2160.
            Assert.Equal("low", Quality.Recommend(H("", 8 * GB)));
            Assert.Equal("low", Quality.Recommend(H("Intel UHD", 8 * GB, integrated: true)));
            Assert.Equal("low", Quality.Recommend(H("GTX", 8 * GB, 2 * GB)));
            Assert.Equal("medium", Quality.Recommend(H("GTX", 3 * GB)));
            Assert.Equal("high", Quality.Recommend(H("GTX", 6 * GB, 16 * GB)));
            Assert.Equal("ultra", Quality.Recommend(H("RTX", 8 * GB, 16 * GB, w: 2560, h: 1440)));
            Assert.Equal("high", Quality.Recommend(H("RTX", 8 * GB, 16 * GB, w: 3840, h: 2160)));
            // With 8 GB of video memory, 4 GB of system memory gives high, leaving it out gives
            // ultra, and true as the second argument gives standard.
            Assert.Equal("high", Manifest.RecommendTier("RTX", false, 8 * GB, 4 * GB));
            Assert.Equal("ultra", Manifest.RecommendTier("RTX", false, 8 * GB));
            Assert.Equal("standard", Manifest.RecommendTier("RTX", true, 8 * GB));

            // Traced cases: a nonzero first argument is returned unless the second and third are
            // both true, which gives 0. With a first argument of 0 and the second true, the last
            // argument is used when it is 144, but 0 or 500 give 60; a false second or true fourth
            // argument gives 0.
            Assert.Equal(0, GameSettings.FrameCapFor(90, true, true, false, 144));
            Assert.Equal(90, GameSettings.FrameCapFor(90, false, false, false, 144));
            Assert.Equal(144, GameSettings.FrameCapFor(0, true, false, false, 144));
            Assert.Equal(60, GameSettings.FrameCapFor(0, true, false, false, 0));
            Assert.Equal(60, GameSettings.FrameCapFor(0, true, false, false, 500));
            Assert.Equal(0, GameSettings.FrameCapFor(0, false, false, false, 144));
            Assert.Equal(0, GameSettings.FrameCapFor(0, true, false, true, 144));
        }

        [Fact]
        public void IniFilesAreReadAndWrittenOnlyWhenTheyChange()
        {
            using (var t = new TempDir())
            {
                // A missing file yields the default passed in.
                Assert.Equal("d", IniFile.Get(t["no.ini"], "S", "k", "d"));
                // The file has a key above any section, padded key and value, an empty key, and
                // the same key in another section.
                t.Write("a.ini", "k=top\r\n[Launcher]\r\n Screen = window \r\n=x\r\n[Other]\r\nScreen=full\r\n");
                // Section and key names match regardless of case, and the value comes back
                // trimmed.
                Assert.Equal("window", IniFile.Get(t["a.ini"], "launcher", "screen"));
                // A key outside the asked section is not found, and the default is then the empty
                // string.
                Assert.Equal("", IniFile.Get(t["a.ini"], "Launcher", "k"));
                IniFile.Set(t["a.ini"], ("Launcher", "Screen", "window"));
                // The write time is set back after the first Set so the second, unchanged Set can
                // be seen not to rewrite the file.
                File.SetLastWriteTimeUtc(t["a.ini"], new DateTime(2020, 1, 1));
                IniFile.Set(t["a.ini"], ("Launcher", "Screen", "window"));
                Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(t["a.ini"]));

                // dxvk.conf holds a commented default, a commented value and an indented live
                // value for the same key.
                t.Write("d.conf", "# d3d9.samplerAnisotropy = 16\r\n#d3d9.maxFrameRate = 0\r\n  d3d9.maxFrameRate = 30\r\n");
                // Only the live line counts, and keys match regardless of case.
                Assert.Equal("30", DxvkConf.Get(t["d.conf"], "D3D9.maxFrameRate", "0"));
                Assert.Equal("-1", DxvkConf.Get(t["d.conf"], "d3d9.samplerAnisotropy", "-1"));
                // Set turns the commented anisotropy line into a live one, replaces the live frame
                // rate line while leaving its commented twin, drops the indent and appends an
                // unknown key at the end.
                DxvkConf.Set(t["d.conf"], new[] { ("d3d9.samplerAnisotropy", "8"), ("d3d9.maxFrameRate", "60"), ("dxgi.new", "1") });
                Assert.Equal("d3d9.samplerAnisotropy = 8\r\n#d3d9.maxFrameRate = 0\r\nd3d9.maxFrameRate = 60\r\ndxgi.new = 1\r\n", t.Read("d.conf"));
            }
        }

        [Fact]
        public void ConfigReadsLauncherIniOrSaysWhatIsWrong()
        {
            using (var t = new TempDir())
            {
                // Load does not throw; it reports each fault in Problem.
                Assert.Contains("no launcher.ini", Config.Load(t.Root).Problem);
                t.Write("launcher.ini", "[Launcher]\r\nTitle=Test\r\nPublicKey=" + Site.Keys.Public + "\r\n");
                Assert.Contains("no Source", Config.Load(t.Root).Problem);
                // A private key in the PublicKey slot is refused, as is a key that cannot be read.
                t.Write("launcher.ini", "[Launcher]\r\nSource=site\r\nPublicKey=" + Site.Keys.Private + "\r\n");
                Assert.Contains("PublicKey", Config.Load(t.Root).Problem);
                t.Write("launcher.ini", "[Launcher]\r\nSource=site\r\nPublicKey=A3KEY public !!\r\n");
                Assert.Contains("PublicKey", Config.Load(t.Root).Problem);
                // Links are numbered but may skip numbers; spaces around the bar are trimmed and a
                // line with no bar is dropped.
                t.Write("launcher.ini", "[Launcher]\r\nTitle=Test\r\nSource=http://127.0.0.1:8080/\r\nPublicKey=" + Site.Keys.Public
                    + "\r\nLink1=Home | https://example.org/\r\nLink3=Forum|https://example.org/f\r\nLink4=no url\r\nLinkRight=Shop | https://example.org/s\r\n");
                var c = Config.Load(t.Root);
                Assert.Null(c.Problem);
                // Server is empty when the file has none.
                Assert.Equal(("Test", "http://127.0.0.1:8080/", ""), (c.Title, c.Source, c.Server));
                Assert.Equal(new[] { ("Home", "https://example.org/"), ("Forum", "https://example.org/f") }, c.Links);
                Assert.Equal(("Shop", "https://example.org/s"), c.LinkRight);
                t.Write("launcher.ini", "[Launcher]\r\nSource=site\r\nPublicKey=" + Site.Keys.Public + "\r\n");
                // With no LinkRight line the pair's link is null, and with no Title line the title
                // is "A3".
                Assert.Null(Config.Load(t.Root).LinkRight.Item2);
                Assert.Equal("A3", Config.Load(t.Root).Title);
            }
        }

        [Fact]
        public void LastRendererReadsWhatTheAddOnRecorded()
        {
            using (var t = new TempDir())
            {
                // With no setup.ini the result is an empty renderer and false.
                Assert.Equal(("", false), LastRenderer.Read(t.Root));
                Assert.Contains("not been started", LastRenderer.Describe("", false));
                t.Write("setup.ini", "[A3Crazy]\r\nLastRenderer=Windows\r\nLastWindows=1\r\n");
                // The recorded renderer name comes back in lower case, and LastWindows=1 reads as
                // true.
                Assert.Equal(("windows", true), LastRenderer.Read(t.Root));
                Assert.Contains("Windows' own Direct3D 8", LastRenderer.Describe("windows", true));
                Assert.Contains("Vulkan", LastRenderer.Describe("dxvk", false));
                // Under auto, a last start on Windows' Direct3D 8 means DXVK does not draw.
                t.Write("bin/dxvk.conf", "");
                // An explicit "dxvk" still counts as DXVK drawing whatever was recorded.
                var s = new GameSettings(t.Root);
                Assert.False(s.DxvkDraws("auto"));
                Assert.True(s.DxvkDraws("dxvk"));
            }
        }

        [Fact]
        public void SettingsDialogSavesWhatWasChosen()
        {
            using (var t = Client())
            {
                var s = new GameSettings(t.Root);
                using (var f = new SettingsForm(s, 1f, t.Root))
                {
                    f.Show();
                    Field<ComboBox>(f, "_quality").SelectedIndex = 2;       // high
                    // The anti-aliasing box's index maps onto 0, 2, 4 or 8 samples, so the high
                    // preset selects 4.
                    Assert.Equal(4, new[] { 0, 2, 4, 8 }[Field<ComboBox>(f, "_aa").SelectedIndex]);
                    Field<CheckBox>(f, "_shadows").Checked = false;          // a hand change makes it custom
                    // Custom is the last entry of Quality.All.
                    Assert.Equal(Quality.All.Length - 1, Field<ComboBox>(f, "_quality").SelectedIndex);
                    Field<ComboBox>(f, "_screen").SelectedIndex = 3;         // window
                    Field<ComboBox>(f, "_renderer").SelectedIndex = 2;       // windows
                    // Choosing the windows renderer disables the anti-aliasing box, yet its 4 is
                    // still saved below.
                    Assert.False(Field<ComboBox>(f, "_aa").Enabled);
                    Field<ComboBox>(f, "_textures").SelectedIndex = 1;       // high
                    // TexturesChanged is static, so it is cleared first to show that this Save
                    // sets it.
                    SettingsForm.TexturesChanged = false;
                    Press(f, "Save");
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                }
                Assert.True(SettingsForm.TexturesChanged);
                var back = new GameSettings(t.Root);
                Assert.Equal(("custom", 4, false, "window", "windows", "high"), (back.QualityId, back.Msaa, back.Shadows, back.Screen, back.Renderer, back.Textures));
                // The chosen screen mode also reaches setup.ini as Display.
                Assert.Equal("window", IniFile.Get(t["setup.ini"], "A3Crazy", "Display"));
            }
        }

        [Fact]
        public void InstallAndKeyDialogsRefuseWhatTheyCannotUse()
        {
            using (var t = new TempDir())
            {
                t.Write("kit/make-release.bat", "");
                t.Write("kit/release.ini", "");
                // The install form gets a client path inside a folder holding the release kit
                // files, and 3 GB given as 3L << 30.
                using (var f = new InstallForm(1f, t["kit/client"], 3L << 30))
                {
                    f.Show();
                    var box = f.Controls.OfType<TextBox>().Single();
                    // An empty box and a box of only a space are both refused and leave Target
                    // null. A folder that does not exist yet is accepted.
                    Press(f, "Install here");
                    Assert.Null(f.Target);
                    box.Text = " ";
                    Press(f, "Install here");
                    Assert.Null(f.Target);
                    box.Text = t["game"];
                    Press(f, "Install here");
                    Assert.Equal((t["game"], DialogResult.OK), (f.Target, f.DialogResult));
                }
                using (var f = new KeyForm(1f, "Enter the key", ""))
                {
                    f.Show();
                    // An empty key is refused; a padded key is accepted trimmed.
                    Press(f, "OK");
                    Assert.Null(f.Key);
                    f.Controls.OfType<TextBox>().Single().Text = " A3C-1 ";
                    Press(f, "OK");
                    Assert.Equal(("A3C-1", DialogResult.OK), (f.Key, f.DialogResult));
                }
            }
        }
    }
}
