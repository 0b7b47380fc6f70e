/*
 * What this PC has, for the quality and texture recommendations: the graphics card and its
 * memory, the system memory, the primary screen and its refresh rate. Windows answers through
 * WMI; a probe that fails (Mono has no WMI) leaves its fields unknown. Probed once per process.
 */
using System;
using System.Linq;
using System.Management;
using System.Windows.Forms;

namespace A3Launcher
{
    static class Hardware
    {
        internal sealed class Info
        {
            public string Card = "";                 // "" when unknown
            public bool Integrated, TwoAdapters;
            public ulong VideoMemory, SystemMemory;  // bytes, 0 when unknown
            public int ScreenW, ScreenH, Refresh;    // Refresh in Hz, 0 when unknown

            public override string ToString()
            {
                if (Card.Length == 0) return "The graphics card was not detected";
                return Card + (VideoMemory > 0 ? ", " + Gb(VideoMemory) + " GB video memory" : "")
                            + (SystemMemory > 0 ? ", " + Gb(SystemMemory) + " GB memory" : "");
            }

            private static string Gb(ulong bytes) => Math.Round(bytes / 1073741824.0).ToString();
        }

        private static Info _info;

        public static Info Get() => _info ?? (_info = Probe());

        private static Info Probe()
        {
            var h = new Info();
            try { var s = Screen.PrimaryScreen.Bounds; h.ScreenW = s.Width; h.ScreenH = s.Height; } catch { }
            try { Cards(h); } catch { }
            try { Memory(h); } catch { }
            return h;
        }

        // The card that draws: a dedicated one before an integrated one, then the one with most memory.
        private static void Cards(Info h)
        {
            using (var q = new ManagementObjectSearcher("SELECT Name, AdapterRAM, CurrentRefreshRate FROM Win32_VideoController"))
            {
                var cards = q.Get().Cast<ManagementBaseObject>().Select(o => (
                    Name: ((o["Name"] as string) ?? "").Trim(),
                    Ram: Convert.ToUInt64(o["AdapterRAM"] ?? 0u),
                    Hz: Convert.ToInt32(o["CurrentRefreshRate"] ?? 0u))).Where(c => c.Name.Length > 0).ToList();
                if (cards.Count == 0) return;
                var best = cards.OrderBy(c => Integrated(c.Name)).ThenByDescending(c => c.Ram).First();
                h.Card = best.Name;
                h.VideoMemory = best.Ram;
                h.Integrated = Integrated(best.Name);
                h.TwoAdapters = cards.Count > 1;
                h.Refresh = cards.Max(c => c.Hz);
            }
        }

        private static bool Integrated(string card) =>
            (card.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 && card.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) < 0)
            || card.EndsWith("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase);

        private static void Memory(Info h)
        {
            using (var q = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                foreach (ManagementBaseObject o in q.Get())
                    h.SystemMemory = Convert.ToUInt64(o["TotalPhysicalMemory"] ?? 0UL);
        }
    }
}
