using System.Collections.Generic;
using LanvaVel.Contracts;

namespace LanvaVel.Russia.Forms
{
    /// <summary>
    /// The stains and pieces jobs' settings on their pages.
    /// </summary>
    internal class FarmSettingsRow : JobSettingsRow
    {
        internal FarmSettingsRow(IReadOnlyList<SettingRowBinding> bindings) : base(bindings)
        {
        }
    }
}
