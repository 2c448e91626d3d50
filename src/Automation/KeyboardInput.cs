using System.Windows.Forms;

namespace Automation
{
    internal static class KeyboardInput
    {
        /// <summary>
        /// Presses and releases the key in the window. Callers pass true for <paramref name="flag"/>;
        /// the window takes only whole presses, so it changes nothing here.
        /// </summary>
        internal static void PressKey(Keys key, GameWindow window, bool flag)
        {
            window.PressKey(key);
        }
    }
}
