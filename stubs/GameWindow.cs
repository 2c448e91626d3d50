// SKELETON (issue 4) - replace.
using System.Drawing;
namespace Automation2
{
    internal sealed class GameWindow
    {
        internal Size Resolution => throw new System.NotImplementedException();
        internal int Width => Resolution.Width;
        internal int Height => Resolution.Height;
        internal bool IsActive => throw new System.NotImplementedException();
        internal static GameWindow Find() => throw new System.NotImplementedException();
    }
}
