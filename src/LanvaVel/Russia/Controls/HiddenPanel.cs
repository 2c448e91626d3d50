using System.Windows.Forms;

namespace LanvaVel.Russia.Controls
{
    /// <summary>
    /// A Panel that stays hidden whatever Visible is set to.
    /// </summary>
    internal class HiddenPanel : Panel
    {
        internal HiddenPanel()
        {
            Visible = false;
        }

        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(false);
        }
    }
}
