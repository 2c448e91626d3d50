using System;
using System.Drawing;
using System.IO;
using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace Automation
{
    internal static class ScreenHelper
    {
        /// <summary>
        /// Loads Content/Images/&lt;name&gt;.png. A missing file throws FileNotFoundException.
        /// </summary>
        internal static Bitmap LoadImage(string name)
        {
            using (Image image = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Images", name + ".png")))
            {
                return new Bitmap(image);
            }
        }

        /// <summary>
        /// The region of the bitmap scaled to the size, averaging pixels when it shrinks.
        /// </summary>
        internal static Bitmap ScaleRegion(Bitmap bitmap, Rectangle region, System.Drawing.Size size)
        {
            using (Mat source = BitmapConverter.ToMat(bitmap))
            using (Mat part = new Mat(source, new Rect(region.X, region.Y, region.Width, region.Height)))
            using (Mat scaled = new Mat())
            {
                Cv2.Resize(part, scaled, new OpenCvSharp.Size(size.Width, size.Height), 0, 0, InterpolationFlags.Area);
                return BitmapConverter.ToBitmap(scaled);
            }
        }

        /// <summary>
        /// Whether the template appears in the area of the bitmap with a normed correlation of at
        /// least the threshold.
        /// </summary>
        internal static bool ContainsTemplate(Bitmap bitmap, Bitmap template, Rectangle area, double threshold)
        {
            area.Intersect(new Rectangle(System.Drawing.Point.Empty, bitmap.Size));
            if (area.Width < template.Width || area.Height < template.Height)
            {
                return false;
            }
            using (Mat source = BitmapConverter.ToMat(bitmap))
            using (Mat pattern = BitmapConverter.ToMat(template))
            using (Mat part = new Mat(source, new Rect(area.X, area.Y, area.Width, area.Height)))
            using (Mat gray = new Mat())
            using (Mat grayPattern = new Mat())
            using (Mat scores = new Mat())
            {
                // Compared in gray, so 24 and 32 bpp images match alike.
                Cv2.CvtColor(part, gray, part.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
                Cv2.CvtColor(pattern, grayPattern, pattern.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
                Cv2.MatchTemplate(gray, grayPattern, scores, TemplateMatchModes.CCoeffNormed);
                Cv2.MinMaxLoc(scores, out double _, out double best);
                return best >= threshold;
            }
        }
    }
}
