using System.Drawing;
using System.Threading;

namespace Automation
{
    internal static class MouseController
    {
        internal static void PostLeftClick(GameWindow window, int x, int y)
        {
            window.Click(x, y);
        }

        /// <summary>
        /// Presses at one point, moves smoothly to the other over the delay (ms) and releases there.
        /// </summary>
        internal static void Drag(GameWindow window, Point from, Point to, int delay)
        {
            window.LeftDown(from.X, from.Y);
            MoveSmoothly(10, to, window, delay);
            window.LeftUp(to.X, to.Y);
        }

        /// <summary>
        /// Moves the cursor from where it is to the point in equal steps, spreading the delay (ms)
        /// over them.
        /// </summary>
        internal static void MoveSmoothly(int steps, Point point, GameWindow window, int delay)
        {
            Point start = window.Cursor;
            for (int step = 1; step <= steps; step++)
            {
                window.Move(start.X + (point.X - start.X) * step / steps, start.Y + (point.Y - start.Y) * step / steps);
                // The waits add up to the whole delay even when it does not divide evenly.
                Thread.Sleep(delay * step / steps - delay * (step - 1) / steps);
            }
        }
    }
}
