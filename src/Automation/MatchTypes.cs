using System;
using OpenCvSharp;

namespace Automation
{
    /// <summary>A piece TemplateMatcher found: which template, how sure, and where on screen.</summary>
    internal sealed class MatchResult
    {
        internal int Identity;
        internal int Category;
        internal double Confidence;
        internal System.Drawing.Rectangle Bounds;
        internal System.Drawing.Point Position;
    }

    /// <summary>
    /// A piece template at sampling scale: its feature image, its mask, the grip point on the piece
    /// and, for a captured piece, where it was taken from.
    /// </summary>
    internal sealed class Template : IDisposable
    {
        internal Mat Image;
        internal Mat Mask;
        internal int Category;
        internal double Axis;
        internal int FeatureCount;
        internal Point Grip;
        internal System.Drawing.Point OriginalPosition;

        public void Dispose()
        {
            Image?.Dispose();
            Mask?.Dispose();
        }
    }
}
