/*
 * Lists the four screen modes the launcher offers, each pairing an id kept in user.ini with the
 * Display and Aspect values written to setup.ini.
 */
using System.Collections.Generic;

namespace A3Launcher
{
    /// <summary>
    /// What the game puts on the screen, as one choice rather than a handful of options that fight each other.
    /// </summary>
    sealed class ScreenMode
    {
        public string Id, Label, Short, Display;
        public string Aspect = "keep";

        /// <summary>
        /// Builds a new list on every call, so changing an entry never alters another caller's
        /// copy; the first entry is the fallback for unknown ids.
        /// </summary>
        public static List<ScreenMode> All() => new List<ScreenMode>
        {
            new ScreenMode { Id = "fit-stretch", Label = "Full HD at your monitor's size (recommended)", Short = "full HD", Display = "fit", Aspect = "stretch" },
            new ScreenMode { Id = "original", Label = "Classic 1024 x 768, stretched by the screen", Short = "classic 1024 x 768", Display = "original" },
            new ScreenMode { Id = "fit-keep", Label = "Full HD, 4:3 with side bars", Short = "full HD 4:3", Display = "fit", Aspect = "keep" },
            new ScreenMode { Id = "window", Label = "1024 x 768 in a window", Short = "window", Display = "window" },
        };
    }
}
