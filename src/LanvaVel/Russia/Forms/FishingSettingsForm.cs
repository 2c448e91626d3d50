using System.Windows.Forms;
using LanvaVel.Russia.Game;

namespace LanvaVel.Russia.Forms
{
    internal static class FishingSettingsForm
    {
        /// <summary>
        /// The inventory key of the running engine's settings. The fishing job stores the key it
        /// found, so it is saved with the other settings.
        /// </summary>
        internal static Keys KeyInventory
        {
            get => EngineHost.Main.Settings.InventoryKey.Key;
            set => EngineHost.Main.Settings.InventoryKey.Key = value;
        }
    }
}
