/*
 * Checks a fixed strip near the top-left of a game window capture or a screenshot for a bright box
 * whose dark "ink" matches one of three template images loaded from disk. The constructor turns
 * each template into a binary ink mask, a dilated copy and an ink pixel count. Both match methods
 * require the exact resolution given at construction, crop the strip and pass it to
 * ContainsTemplate. That method picks bright blobs of a scaled size, checks their surroundings
 * with HasDarkSurroundings, then compares their ink with each template. Dispose frees the
 * templates' native images.
 */
using System;
using System.Drawing;
using App.Text;
using OpenCvSharp;
using LanvaVel.Contracts;
using Point = OpenCvSharp.Point;
using Size = System.Drawing.Size;

namespace Automation
{
    internal sealed class MarkerMatcher : IDisposable
    {
        private sealed class Template : IDisposable
        {
            internal Size Size;
            internal Mat Ink;
            internal Mat Expanded;
            internal int Count;
            public void Dispose()
            {
                Ink?.Dispose();
                Expanded?.Dispose();
            }
        }

        private readonly Size _resolution;
        private readonly Rectangle _bounds;
        private readonly double _scale;
        /// <summary>
        /// Scales a reference rectangle laid out for a 2560-pixel-wide screen by width only; for
        /// example, a width of 1920 gives scale 0.75 and Rectangle(12, 12, 270, 48).
        /// </summary>
        internal static Rectangle ComputeBounds(Size resolution)
        {
            double scale = resolution.Width / 2560.0;
            return new Rectangle((int)Math.Round(16.0 * scale), (int)Math.Round(16.0 * scale), (int)Math.Round(360.0 * scale), (int)Math.Round(64.0 * scale));
        }

        private readonly System.Collections.Generic.List<Template> _templates = new System.Collections.Generic.List<Template>();
        internal MarkerMatcher(Size resolution)
        {
            GameDisplayPolicy.DemandSupported(resolution.Width, resolution.Height);
            _resolution = resolution;
            _bounds = ComputeBounds(resolution);
            // The same width ratio scales every pixel threshold used in matching, so sizes stay
            // consistent with the bounds.
            _scale = resolution.Width / 2560.0;
            try
            {
                for (int index = 1; index <= 3; index++)
                {
                    using (Mat image = Cv2.ImRead(System.IO.Path.Combine(new string[]
                    {
                        AppDomain.CurrentDomain.BaseDirectory,
                        StringTable.aE(),
                        StringTable.ae(),
                        StringTable.LoadString405(),
                        StringTable.LoadString406() + index + StringTable.ag()
                    }), ImreadModes.Grayscale))
                    {
                        if (image.Empty())
                        {
                            throw new InvalidOperationException(StringTable.LoadString407() + index);
                        }
                        // The template is added before its masks are built so that, if a later
                        // step throws, the catch block's Dispose still frees whatever was created.
                        Template template = new Template{Size = new Size(image.Width, image.Height)};
                        _templates.Add(template);
                        template.Ink = ExtractInk(image, template.Size);
                        template.Expanded = ExpandInk(template.Ink);
                        template.Count = Cv2.CountNonZero(template.Ink);
                        // A template with fewer than 10 ink pixels is rejected, because the
                        // matching step also discards candidates below 10.
                        if (template.Count < 10)
                        {
                            throw new InvalidOperationException(StringTable.LoadString408() + index);
                        }
                    }
                }
            }
            catch
            {
                // Frees templates that were already loaded and rethrows, so a failed constructor
                // leaves no native images behind.
                Dispose();
                throw;
            }
        }

        internal bool MatchesGameWindow(GameWindow window)
        {
            // An exact size match is needed because _bounds and _scale were derived from that
            // resolution; a null window returns false.
            if (window == null || (window.Width != _resolution.Width || window.Height != _resolution.Height))
            {
                return false;
            }
            using (Bitmap capture = ImageMatcher.CaptureRegion(window, _bounds))
            {
                return ContainsTemplate(capture);
            }
        }

        internal bool MatchesScreenshot(Bitmap screenshot)
        {
            if (screenshot == null || screenshot.Size != _resolution)
            {
                return false;
            }
            using (Bitmap region = screenshot.Clone(_bounds, screenshot.PixelFormat))
            {
                return ContainsTemplate(region);
            }
        }
        /// <summary>
        /// Resizes to the template's size with area averaging, trims 5 pixels from the left and
        /// right and 3 from the top and bottom, then marks pixels at or below 105 as 255. A 40x30
        /// input gives a 30x24 mask, and the size must exceed 10x6.
        /// </summary>
        private static Mat ExtractInk(Mat source, Size size)
        {
            using (Mat resized = new Mat())
            {
                Cv2.Resize(source, resized, new OpenCvSharp.Size(size.Width, size.Height), 0.0, 0.0, InterpolationFlags.Area);
                using (Mat inner = new Mat(resized, new Rect(5, 3, size.Width - 10, size.Height - 6)))
                {
                    Mat ink = new Mat();
                    Cv2.Threshold(inner, ink, 105.0, 255.0, ThresholdTypes.BinaryInv);
                    return ink;
                }
            }
        }
        /// <summary>
        /// A 3x3 dilation grows each ink pixel by one pixel in every direction, which lets the
        /// comparison in ContainsTemplate tolerate a one-pixel shift.
        /// </summary>
        private static Mat ExpandInk(Mat ink)
        {
            using (Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, 3)))
            {
                Mat expanded = new Mat();
                Cv2.Dilate(ink, expanded, kernel);
                return expanded;
            }
        }
        private bool ContainsTemplate(Bitmap bitmap)
        {
            if (bitmap == null)
            {
                return false;
            }
            using (Mat color = OpenCvSharp.Extensions.BitmapConverter.ToMat(bitmap))
            {
                using (Mat gray = new Mat())
                {
                    // Captures may carry an alpha channel, so the conversion is chosen by channel
                    // count.
                    Cv2.CvtColor(color, gray, (color.Channels() == 4) ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
                    using (Mat bright = new Mat())
                    {
                        using (Mat dark = new Mat())
                        {
                            // Bright marks pixels above 224. Dark marks pixels from 0 to 110
                            // inclusive, which HasDarkSurroundings uses for the ring check.
                            Cv2.Threshold(gray, bright, 224.0, 255.0, ThresholdTypes.Binary);
                            Cv2.InRange(gray, Scalar.Black, new Scalar(110.0), dark);
                            // Only outer contours of bright regions are taken; each one's bounding
                            // box becomes a candidate.
                            Cv2.FindContours(bright, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                            foreach (Point[] contour in contours)
                            {
                                Rect box = Cv2.BoundingRect(contour);
                                // Keeps boxes 28–45 pixels wide and 26–38 high at 2560 width; at
                                // scale 0.75 the limits become 21–33.75 by 19.5–28.5.
                                if (!(box.Width < 28.0 * _scale) && !(box.Width > 45.0 * _scale) && !(box.Height < 26.0 * _scale) && !(box.Height > 38.0 * _scale))
                                {
                                    using (Mat boxArea = new Mat(bright, box))
                                    {
                                        // At least 70% of the box must be bright; a 40x30 box
                                        // needs 840 bright pixels.
                                        if (Cv2.CountNonZero(boxArea) < box.Width * box.Height * 0.7 || !HasDarkSurroundings(bright, dark, box))
                                        {
                                            continue;
                                        }
                                        using (Mat candidate = new Mat(gray, box))
                                        {
                                            foreach (Template template in _templates)
                                            {
                                                // The candidate is resized to each template's own
                                                // size so the masks line up pixel for pixel.
                                                using (Mat ink = ExtractInk(candidate, template.Size))
                                                {
                                                    int inkCount = Cv2.CountNonZero(ink);
                                                    // The ink count must lie between 0.6 and 1.6 times
                                                    // the template's count; with a Count of 100, that
                                                    // means 60 to 160 pixels.
                                                    if (inkCount < 10 || inkCount > template.Count * 1.6 || inkCount < template.Count * 0.6)
                                                    {
                                                        continue;
                                                    }
                                                    using (Mat expanded = ExpandInk(ink))
                                                    {
                                                        using (Mat overlap = new Mat())
                                                        {
                                                            // Precision is the share of candidate ink inside the
                                                            // dilated template, and recall is the share of
                                                            // template ink inside the dilated candidate. Both
                                                            // must reach 0.9, and the first template that passes
                                                            // ends the search.
                                                            Cv2.BitwiseAnd(ink, template.Expanded, overlap);
                                                            double precision = Cv2.CountNonZero(overlap) / (double)inkCount;
                                                            Cv2.BitwiseAnd(template.Ink, expanded, overlap);
                                                            double recall = Cv2.CountNonZero(overlap) / (double)template.Count;
                                                            if (precision >= 0.9 && recall >= 0.9)
                                                            {
                                                                return true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            return false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Requires a dark ring around the box and bright pixels in strips to its left and right.
        /// At scale 1 the margin is 4, the reach is 80 and the minimum is 20; at 0.75 these are 3,
        /// 60 and 11.
        /// </summary>
        private bool HasDarkSurroundings(Mat bright, Mat dark, Rect box)
        {
            int margin = Math.Max(2, (int)Math.Round(4.0 * _scale));
            Rect outer = new Rect(box.X - margin, box.Y - margin, box.Width + 2 * margin, box.Height + 2 * margin);
            // A ring that would leave the image fails, rather than being clipped.
            if (outer.Left < 0 || outer.Top < 0 || outer.Right > bright.Width || outer.Bottom > bright.Height)
            {
                return false;
            }
            using (Mat outerArea = new Mat(dark, outer))
            {
                using (Mat innerArea = new Mat(dark, box))
                {
                    // The ring's dark count is the outer area's count minus the box's count, and
                    // it must cover at least 65% of the ring's area.
                    if (Cv2.CountNonZero(outerArea) - Cv2.CountNonZero(innerArea) < (outer.Width * outer.Height - box.Width * box.Height) * 0.65)
                    {
                        return false;
                    }
                    int reach = (int)Math.Round(80.0 * _scale);
                    int left = Math.Max(0, box.Left - reach);
                    int right = Math.Min(bright.Width, box.Right + reach);
                    // Both side strips need a positive width, so a box within margin of the reach
                    // limit or image edge fails.
                    if (box.Left - margin <= left || box.Right + margin >= right)
                    {
                        return false;
                    }
                    using (Mat leftArea = new Mat(bright, new Rect(left, box.Top, box.Left - margin - left, box.Height)))
                    {
                        using (Mat rightArea = new Mat(bright, new Rect(box.Right + margin, box.Top, right - box.Right - margin, box.Height)))
                        {
                            int minimum = Math.Max(10, (int)Math.Round(20.0 * _scale * _scale));
                            return Cv2.CountNonZero(leftArea) >= minimum && Cv2.CountNonZero(rightArea) >= minimum;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The list is cleared afterwards, so a second call finds nothing to free.
        /// </summary>
        public void Dispose()
        {
            foreach (Template template in _templates)
            {
                template.Dispose();
            }
            _templates.Clear();
        }
    }
}
