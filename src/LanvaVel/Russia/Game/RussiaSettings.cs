namespace LanvaVel.Russia.Game
{
    /// <summary>
    /// The Russia jobs' settings, saved in the Automation scope.
    /// </summary>
    internal sealed class RussiaSettings
    {
        internal static readonly string[] FishNames = { "Carp", "Pike", "Perch", "Bream" };

        internal static readonly string[] PresetNames = { "All", "None", "Predators" };

        /// <summary>
        /// One row per preset name, one value per fish.
        /// </summary>
        internal static readonly bool[][] Presets = { new[] { true, true, true, true }, new bool[4], new[] { false, true, true, false } };

        /// <summary>
        /// The cards job's speed preset, 1..100, which feeds PreviewLayout.
        /// </summary>
        public int CardsSpeed = 50;

        /// <summary>
        /// The stains job's speed preset, 1..100, which feeds LayoutMetrics.
        /// </summary>
        public int StainsSpeed = 50;

        /// <summary>
        /// Whether each fish in FishNames is wanted.
        /// </summary>
        public bool[] Fish = (bool[])Presets[0].Clone();

        /// <summary>
        /// Keys.None lets the fishing job find the key itself (I, then Tab).
        /// </summary>
        public KeyBinding InventoryKey = new KeyBinding();
    }
}
