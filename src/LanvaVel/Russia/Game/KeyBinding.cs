/*
 * Holds a key, a numeric-keypad flag and an integer name value.
 */
using System.Windows.Forms;

namespace LanvaVel.Russia.Game
{
    public class KeyBinding
    {
        public Keys Key { get; set; }

        public bool IsNumPad { get; set; }

        public int KeyNameData { get; set; }
    }
}
