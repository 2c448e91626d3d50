using System;
using System.Drawing;

namespace Automation
{
    /// <summary>Which side of a card a board read shows.</summary>
    internal enum Visibility { Unknown, Hidden, Face }

    /// <summary>A card face colour, in the hue order BoardReader votes in, then gray.</summary>
    internal enum CardColour { Unknown, Red, Yellow, Green, Blue, Purple, Gray }

    /// <summary>What the card scan makes of the latest board read.</summary>
    internal enum LoadState { Waiting, Ready, Closed }

    /// <summary>What BoardDetector found in one capture, in its 768x461 frame.</summary>
    internal sealed class VisionResult
    {
        internal bool Visible;
        internal Rectangle Board;
        internal bool Complete;
        internal bool HasDisc;
        internal Point Disc;
        internal Point[] Stains = new Point[0];
    }

    /// <summary>Marks a class with a number; nothing reads it at run time.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class TagAttribute : Attribute
    {
        internal int Value { get; }
        internal TagAttribute(int value) { Value = value; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class TagAttribute2 : Attribute
    {
        internal int Value { get; }
        internal TagAttribute2(int value) { Value = value; }
    }
}
