/*
 * A TintedPanel subtype adding no members; it behaves like its base.
 */
using App;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Fonts;

namespace Layouts
{
    internal sealed class HomeBackdrop : TintedPanel
    {
    }
}
