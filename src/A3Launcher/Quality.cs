/*
 * Defines the graphics presets and picks one for the detected hardware. A preset's layer is every
 * value it sets but water; Matches and ApplyTo add water, so a drifted layer can be rewritten
 * without touching water. The custom entry sets nothing and matches nothing.
 */

namespace A3Launcher
{
    /// <summary>
    /// The game's own settings (DxvkConf), written ready for one kind of graphics card.
    /// </summary>
    sealed class Quality
    {
        public string Id, Label;
        public int Msaa;
        public int Aniso;
        public int FpsLimit;
        public bool SmoothCutouts;
        public bool VSync = true;
        public bool Shadows = true;
        public bool Detail = true;
        public bool Water = true;

        public static readonly Quality[] All =
        {
            new Quality { Id = "low",    Label = "Low - laptops and integrated graphics", Msaa = 0, Aniso = 4, FpsLimit = 60, Detail = false, Water = false },
            new Quality { Id = Default,  Label = "Medium - graphics cards with 2 to 4 GB", Msaa = 2, Aniso = 8 },
            new Quality { Id = "high",   Label = "High - graphics cards with 4 to 8 GB", Msaa = 4, Aniso = 16 },
            new Quality { Id = "ultra",  Label = "Ultra - 8 GB and more, screens up to 1440p", Msaa = 8, Aniso = 16, SmoothCutouts = true },
            new Quality { Id = "custom", Label = "Custom" },
        };

        public const string Default = "medium";
        private const ulong GB = 1024 * 1024 * 1024;

        /// <summary>
        /// The preset that suits the detected hardware.
        /// </summary>
        public static string Recommend(Hardware.Info h)
        {
            // Example: a 6 GB card with 16 GB of memory passes both low checks, is not under 4 GB
            // and not at 8 GB, so it gets high.
            if (h.Card == "" || h.Integrated || h.VideoMemory < 2 * GB) return "low";
            // little system memory makes a weak machine whatever the graphics card
            if (h.SystemMemory > 0 && h.SystemMemory < 3 * GB) return "low";
            if (h.VideoMemory < 4 * GB) return Default;
            // 8 GB and more, on screens up to 2560 x 1440
            if (h.VideoMemory >= 8 * GB && (long)h.ScreenW * h.ScreenH <= 2560L * 1440) return "ultra";
            return "high";
        }

        // the layer is everything the preset sets but water; water is judged for itself
        public bool MatchesLayer(GameSettings s)
            => Id != "custom" && s.Msaa == Msaa && s.Aniso == Aniso
               && s.FpsLimit == FpsLimit && s.SmoothCutouts == SmoothCutouts
               && s.VSync == VSync && s.Shadows == Shadows && s.DetailTextures == Detail;

        public bool Matches(GameSettings s) => MatchesLayer(s) && s.Water == Water;

        public void ApplyLayer(GameSettings s)
        {
            if (Id == "custom") return;
            s.Msaa = Msaa; s.Aniso = Aniso; s.FpsLimit = FpsLimit;
            s.SmoothCutouts = SmoothCutouts;
            s.VSync = VSync; s.Shadows = Shadows; s.DetailTextures = Detail;
        }

        public void ApplyTo(GameSettings s)
        {
            if (Id == "custom") return;
            ApplyLayer(s); s.Water = Water;
        }

        /// <summary>
        /// The names presets used to carry. A user.ini holding one of these gets a fresh recommendation.
        /// </summary>
        public static readonly string[] Old = { "smooth", "balanced", "best" };
    }

}
