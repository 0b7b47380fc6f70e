/*
 * Starts the launcher window; "-settings" opens the settings dialog once the window is up.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace A3Launcher
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm(args.Any(a => string.Equals(a, "-settings", StringComparison.OrdinalIgnoreCase))));
        }
    }
}
