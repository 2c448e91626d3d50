namespace LanvaVel.Russia.Controls
{
    /// <summary>
    /// A setting or info row: TintedPanel2 paints its Fill and Border.
    /// </summary>
    internal class BorderedPanel : App.TintedPanel2
    {
    }
}
