/*
 * Where the launcher's own files sit in a client folder (bin/user.ini, bin/dxvk.conf and the log),
 * what the game's D3D8.dll is, and whether the launcher runs under Wine, where the game is started
 * with our DLL overrides.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace A3Update
{
    public static class ClientLayout
    {
        public static string BinDir(string dir) { return Path.Combine(dir, "bin"); }
        public static string UserIni(string dir) { return Path.Combine(BinDir(dir), "user.ini"); }
        public static string Dxvk(string dir) { return Path.Combine(BinDir(dir), "dxvk.conf"); }
        public static string LogFile(string dir) { return Path.Combine(BinDir(dir), "launcher.log"); }

        // bin exists afterwards, and user.ini holds nothing but its [Launcher] section; a file
        // that holds no other section is not written.
        public static void Tidy(string dir)
        {
            Directory.CreateDirectory(BinDir(dir));
            string ini = UserIni(dir);
            if (!File.Exists(ini)) return;
            Encoding latin1 = Encoding.GetEncoding(28591);
            string[] lines = File.ReadAllLines(ini, latin1);
            var kept = new List<string>();
            bool keep = true;
            foreach (string line in lines)
            {
                string t = line.Trim();
                if (t.StartsWith("[")) keep = string.Equals(t, "[Launcher]", StringComparison.OrdinalIgnoreCase);
                if (keep) kept.Add(line);
            }
            if (kept.Count < lines.Length) File.WriteAllLines(ini, kept, latin1);
        }

        // The D3D8.dll beside the game is our add-on (a3hd), not DXVK's or none.
        public static bool GameD3d8IsA3hd(string dir)
        {
            string dll = Path.Combine(dir, "D3D8.dll");
            return File.Exists(dll) && Publisher.Has(File.ReadAllBytes(dll), "A3CashList\0");
        }

        // Wine keeps its own settings under this key; Windows and Mono have none.
        public static readonly bool Wine = WineKey();

        private static bool WineKey()
        {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Wine")) return k != null; }
            catch { return false; }
        }

        // Under Wine with the pure layout, Wine must load the game's D3D8.dll and not its own.
        public static void Apply(ProcessStartInfo si, string dir)
        {
            if (!Wine || GameD3d8IsA3hd(dir)) return;
            si.EnvironmentVariables["WINEDLLOVERRIDES"] = GameStart.WineOverridesForPureLayout(si.EnvironmentVariables["WINEDLLOVERRIDES"]);
        }
    }
}
