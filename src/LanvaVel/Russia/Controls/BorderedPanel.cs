namespace LanvaVel.Russia.Controls
{
    /// <summary>
    /// A setting or info row: FilledPanel paints its Fill and Border.
    /// </summary>
    internal class BorderedPanel : App.FilledPanel
    {
    }
}
