using System;
using System.Drawing;
using System.Linq;

namespace LanvaVel.Contracts
{
    /// <summary>
    /// The game window sizes the automation is laid out for.
    /// </summary>
    internal static class GameDisplayPolicy
    {
        internal static readonly Size[] Supported = { new Size(1920, 1080), new Size(2560, 1440) };

        /// <summary>The supported sizes as the user reads them: "1920x1080 or 2560x1440".</summary>
        internal static string SupportedSizes => string.Join(" or ", Supported.Select(size => size.Width + "x" + size.Height));

        internal static void DemandSupported(int width, int height)
        {
            if (!Supported.Contains(new Size(width, height)))
                throw new NotSupportedException("The game window is " + width + "x" + height + "; set the game to " + SupportedSizes + ".");
        }
    }
}
