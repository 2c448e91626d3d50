/*
 * Declares a read-only contract exposing a color, a rectangle and an integer radius.
 */
using System.Drawing;

namespace App
{
    internal interface ITintProvider
    {
        Color Tint { get; }

        Rectangle TintBounds { get; }

        int TintRadius { get; }
    }
}
