using System.Diagnostics;
using System.Drawing;
using System.Threading;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Point = System.Drawing.Point;

namespace Automation
{
    internal static class ImageMatcher
    {
        /// <summary>
        /// Captures a region of the window's current frame.
        /// </summary>
        internal static Bitmap CaptureRegion(GameWindow window, Rectangle region)
        {
            using (Bitmap frame = window.Capture())
            {
                return frame.Clone(region, frame.PixelFormat);
            }
        }

        /// <summary>
        /// Looks once for any of the templates in the region. The location is in window coordinates:
        /// the match's top-left corner, or its centre when <paramref name="center"/> is set.
        /// </summary>
        internal static bool FindTemplate(Mat[] templates, Rect region, double threshold, bool center, out Point location, GameWindow window)
        {
            location = Point.Empty;
            using (Bitmap capture = CaptureRegion(window, new Rectangle(region.X, region.Y, region.Width, region.Height)))
            using (Mat captured = BitmapConverter.ToMat(capture))
            using (Mat scores = new Mat())
            {
                // Templates are loaded as BGR, so the capture is brought to three channels too.
                if (captured.Channels() == 4)
                {
                    Cv2.CvtColor(captured, captured, ColorConversionCodes.BGRA2BGR);
                }
                foreach (Mat template in templates)
                {
                    if (template.Width > captured.Width || template.Height > captured.Height)
                    {
                        continue;
                    }
                    Cv2.MatchTemplate(captured, template, scores, TemplateMatchModes.CCoeffNormed);
                    Cv2.MinMaxLoc(scores, out double _, out double best, out OpenCvSharp.Point _, out OpenCvSharp.Point at);
                    if (best >= threshold)
                    {
                        location = new Point(region.X + at.X + (center ? template.Width / 2 : 0), region.Y + at.Y + (center ? template.Height / 2 : 0));
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks every interval ms until a template appears, or with <paramref name="waitForAbsence"/>
        /// until none is left. Returns false when the timeout passes or the token is cancelled first.
        /// </summary>
        internal static bool FindTemplate(Mat[] templates, Rect region, double threshold, bool center, out Point location, GameWindow window, CancellationToken cancellation, int timeout, int interval, bool waitForAbsence)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (true)
            {
                if (FindTemplate(templates, region, threshold, center, out location, window) != waitForAbsence)
                {
                    return true;
                }
                if (stopwatch.ElapsedMilliseconds >= timeout || cancellation.WaitHandle.WaitOne(interval))
                {
                    return false;
                }
            }
        }
    }
}
