/*
 * What the game's add-on recorded in setup.ini at its last start: the renderer that drew
 * ([A3Crazy] LastRenderer) and whether that was Windows' own Direct3D 8 (LastWindows = 1).
 */
using System.IO;

namespace A3Launcher
{
    static class LastRenderer
    {
        // No record gives ("", false).
        public static (string, bool) Read(string dir)
        {
            string ini = Path.Combine(dir, "setup.ini");
            return (IniFile.Get(ini, "A3Crazy", "LastRenderer", "").ToLowerInvariant(),
                    IniFile.Get(ini, "A3Crazy", "LastWindows", "0") == "1");
        }

        // The sentence the settings dialog shows about the last session.
        public static string Describe(string renderer, bool windows)
        {
            if (renderer.Length == 0) return "Last session: the game has not been started from this launcher yet.";
            string name = windows ? "Windows' own Direct3D 8"
                : renderer == "dxvk" ? "Vulkan (DXVK)"
                : renderer == "windows" ? "Direct3D 8"
                : renderer == "d3d9" ? "Direct3D 9" : renderer;
            return "Last session: the game was drawn with " + name + ".";
        }
    }
}
