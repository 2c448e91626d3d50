using System.Collections.Generic;
using LanvaVel.Contracts;

namespace LanvaVel.Russia.Forms
{
    /// <summary>
    /// The cards job's settings on its page.
    /// </summary>
    internal class DemorganJobSettingsRow : JobSettingsRow
    {
        internal DemorganJobSettingsRow(IReadOnlyList<SettingRowBinding> bindings) : base(bindings)
        {
        }
    }
}
