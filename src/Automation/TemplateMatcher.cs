/*
 * Locates catalogued sprites in screen captures by comparing derived feature images rather than
 * raw pixels. The constructor loads each sprite, shrinks it by SamplingScale, turns it into a
 * float feature image and a binary foreground mask, records its principal axis, foreground count
 * and a grip point near its centre, then crops it. Every search samples a screen rectangle the
 * same way, runs normalized squared-difference matching at the reduced scale, and maps hits back
 * to screen coordinates by dividing by SamplingScale. The counters _nextTemplate,
 * _nextRotationRegion and _nextScatter carry state between calls, so results depend on call
 * history.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using static LanvaVel.Russia.Game.EngineHost;
using Newtonsoft.Json.Linq;
using App.Text;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;

namespace Automation
{
    /// <summary>
    /// Owns the anchor bitmap and every template Mat; one Dispose call releases them all.
    /// </summary>
    internal sealed class TemplateMatcher : IDisposable
    {
        /// <summary>
        /// Screen rectangle used by full-area searches and as the origin for mapping reduced
        /// coordinates back; it is 1575x535 screen pixels, so its sampled image is about 945x321.
        /// </summary>
        internal static readonly Rectangle SearchArea = Rectangle.FromLTRB(500, 570, 2075, 1105);
        private readonly List<Template> _templates = new List<Template>();
        private readonly Bitmap _anchor;
        /// <summary>
        /// Index where MatchRegions starts its template loop. Because a later candidate replaces
        /// the best only with strictly higher confidence, this start order decides ties.
        /// </summary>
        private int _nextTemplate;
        /// <summary>
        /// Advanced once per TryLocateTarget call that finds regions; it selects both the region
        /// and the pick point inside it.
        /// </summary>
        private int _nextScatter;
        /// <summary>
        /// Advanced once per MatchRotated call that finds regions, so successive captures start
        /// their rotated search at different regions.
        /// </summary>
        private int _nextRotationRegion;
        internal bool WaitingForNewField;
        /// <summary>
        /// Every feature image is built at this scale. A hit at x = 30 in a reduced image maps to
        /// round(30 / 0.6) = 50 screen pixels from its area's left edge.
        /// </summary>
        private const double SamplingScale = 0.6;
        /// <summary>
        /// Confidence is 1 minus the SqDiffNormed score, so 0.8 allows a normalized squared
        /// difference of at most 0.2.
        /// </summary>
        private const double MinimumConfidence = 0.8;
        /// <summary>
        /// If any step throws, the catch disposes whatever has been loaded so far and rethrows.
        /// </summary>
        internal TemplateMatcher()
        {
            try
            {
                // The anchor stays at full scale; only IsAnchorPresent uses it.
                _anchor = ScreenHelper.LoadImage(StringTable.LoadString619());
                JArray catalogue = JobResources.GetJobArray(StringTable.LoadString557(), StringTable.LoadString620());
                for (int i = 0; i < catalogue.Count; i++)
                {
                    // Sprite i is loaded by appending its index to a name prefix, then cloned to
                    // 24bpp so BitmapConverter yields a three-channel Mat.
                    using (Bitmap sprite = ScreenHelper.LoadImage(StringTable.LoadString621() + i.ToString()))
                    using (Bitmap cloned = sprite.Clone(new Rectangle(System.Drawing.Point.Empty, sprite.Size), PixelFormat.Format24bppRgb))
                    using (Mat source = BitmapConverter.ToMat(cloned))
                    using (Mat resizedSource = new Mat())
                    {
                        // Shrinks by SamplingScale with rounding; an 80x50 sprite becomes 48x30.
                        Cv2.Resize(source, resizedSource, new Size(
                            (int)Math.Round(sprite.Width * SamplingScale), (int)Math.Round(sprite.Height * SamplingScale)),
                            0, 0, InterpolationFlags.Linear);
                        using (Bitmap smallSprite = BitmapConverter.ToBitmap(resizedSource))
                        {
                        // Adding the template to the list before any later step means Dispose can
                        // reach it if a later step throws.
                        Template template = new Template { Category = (int)catalogue[i][StringTable.LoadString622()] };
                        _templates.Add(template);
                        JArray columns = catalogue[i][StringTable.LoadString623()] as JArray;
                        // An optional four-number entry is scaled by 1.25 into left, top, right
                        // and bottom. For example, [600, 400, 1000, 480] becomes the rectangle
                        // from (750, 500) to (1250, 600). ExtractFeatures then treats sprite
                        // pixels as lying inside that screen rectangle when it decides which light
                        // pixels to drop.
                        Rectangle? columnBand = columns == null ? (Rectangle?)null : Rectangle.FromLTRB(
                            (int)Math.Round((double)columns[0] * 1.25), (int)Math.Round((double)columns[1] * 1.25),
                            (int)Math.Round((double)columns[2] * 1.25), (int)Math.Round((double)columns[3] * 1.25));
                        template.Image = ExtractFeatures(smallSprite, out template.Mask, columnBand);
                        // An optional mask image is converted to gray and resized with
                        // nearest-neighbour sampling so it stays two-valued. ANDing it keeps a
                        // pixel only where both masks are nonzero, and the image is then zeroed
                        // wherever the combined mask is zero.
                        string mask = (string)catalogue[i][StringTable.LoadString624()];
                        if (!string.IsNullOrEmpty(mask))
                        {
                            using (Bitmap supplied = ScreenHelper.LoadImage(mask))
                            using (Mat suppliedMat = BitmapConverter.ToMat(supplied))
                            using (Mat gray = new Mat())
                            using (Mat suppliedMask = new Mat())
                            {
                                Cv2.CvtColor(suppliedMat, gray, ColorConversionCodes.BGR2GRAY);
                                Cv2.Resize(gray, suppliedMask, template.Mask.Size(), 0, 0, InterpolationFlags.Nearest);
                                Cv2.BitwiseAnd(template.Mask, suppliedMask, template.Mask);
                                using (Mat removed = new Mat())
                                {
                                    Cv2.BitwiseNot(template.Mask, removed);
                                    template.Image.SetTo(Scalar.All(0), removed);
                                }
                            }
                        }
                        // Fewer than 8 foreground pixels aborts the job with a message naming the
                        // catalogue index.
                        if (template.Mask.CountNonZero() < 8)
                            throw new JobAbortException(StringTable.LoadString625() + i.ToString() + StringTable.LoadString626());
                        // Axis and FeatureCount are taken before cropping. The crop keeps every
                        // nonzero pixel, so both values remain valid afterwards.
                        template.Axis = GetPrincipalAxis(template.Mask, out template.FeatureCount);
                        // The grip is the foreground pixel nearest the uncropped mask's centre by
                        // squared distance. Ties keep the first pixel in row-major order; for a
                        // 48x30 mask the centre is (24, 15).
                        double bestGrip = double.MaxValue;
                        for (int y = 0; y < template.Mask.Height; y++)
                            for (int x = 0; x < template.Mask.Width; x++)
                                if (template.Mask.At<byte>(y, x) != 0)
                                {
                                    double dx = x - template.Mask.Width / 2.0, dy = y - template.Mask.Height / 2.0;
                                    double distance = dx * dx + dy * dy;
                                    if (distance < bestGrip) { bestGrip = distance; template.Grip = new Point(x, y); }
                                }
                        // Cropping also shifts the grip into the cropped frame.
                        CropToMask(template);
                        }
                    }
                }
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Reads three bytes per pixel in row-major order, the first as r. A pixel is background,
        /// and stays zero in both outputs, when its lowest channel is at least 225 and its channel
        /// range is under 18. Foreground pixels get mask 255 and values (c - 234) / 255 stored as
        /// (r, g, b); for example, (250, 240, 230) has low 230 and range 20, so it is kept as (16,
        /// 6, -4) / 255. Templates and screens both pass through here, so their channel order
        /// agrees.
        /// </summary>
        private static Mat ExtractFeatures(Bitmap bitmap, out Mat color, Rectangle? source = null)
        {
            byte[] pixels = PixelReader.ReadRgb(bitmap);
            Mat bgr = new Mat(bitmap.Height, bitmap.Width, MatType.CV_32FC3, Scalar.All(0));
            color = new Mat(bitmap.Height, bitmap.Width, MatType.CV_8UC1, Scalar.All(0));
            for (int y = 0; y < bitmap.Height; y++)
            {
                unsafe
                {
                    Vec3f* dst = (Vec3f*)bgr.Ptr(y).ToPointer();
                    byte* mask = (byte*)color.Ptr(y).ToPointer();
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        int offset = (y * bitmap.Width + x) * 3;
                        int r = pixels[offset], g = pixels[offset + 1], b = pixels[offset + 2];
                        // Near-white, low-saturation pixels are background.
                        int low = Math.Min(b, Math.Min(g, r)), range = Math.Max(b, Math.Max(g, r)) - low;
                        if (low < 225 || range >= 18)
                        {
                            // With a band given, each reduced pixel is mapped back to screen
                            // space. In a 945-wide sample of SearchArea, x = 100 maps to 500 + 100
                            // * 1575 / 945 ≈ 666.7. Light neutral pixels that land in the fixed
                            // window are dropped.
                            if (source.HasValue && low >= 170 && range < 18)
                            {
                                // Light neutral pixels inside this fixed screen band are ignored.
                                double sx = source.Value.X + (double)(x * source.Value.Width) / bitmap.Width;
                                double sy = source.Value.Y + (double)(y * source.Value.Height) / bitmap.Height;
                                if (sx >= 760 && sx <= 1795 && sy < 625) continue;
                            }
                            dst[x] = new Vec3f((r - 234) / 255f, (g - 234) / 255f, (b - 234) / 255f);
                            mask[x] = 255;
                        }
                    }
                }
            }
            // Only the image is blurred, not the mask, so feature values bleed a pixel into
            // background while the mask keeps its hard edge.
            Cv2.GaussianBlur(bgr, bgr, new Size(3, 3), 0.65, 0, BorderTypes.Reflect101);
            return bgr;
        }
        /// <summary>
        /// Crops r and scales it by SamplingScale. Math.Max keeps each side at least 1 pixel, so a
        /// zero-width rectangle still yields a 1-pixel bitmap.
        /// </summary>
        private static Bitmap SampleArea(Bitmap bitmap, Rectangle r)
        {
            return ScreenHelper.ScaleRegion(bitmap, r, new System.Drawing.Size(Math.Max(1, (int)Math.Round(r.Width * SamplingScale)),
                                           Math.Max(1, (int)Math.Round(r.Height * SamplingScale))));
        }
        /// <summary>
        /// The anchor is matched unscaled inside a fixed screen rectangle, with a threshold of 0.85
        /// passed to ScreenHelper.
        /// </summary>
        internal bool IsAnchorPresent(Bitmap bitmap)
        {
            return ScreenHelper.ContainsTemplate(bitmap, _anchor, Rectangle.FromLTRB(800, 335, 1760, 579), 0.85);
        }
        /// <summary>
        /// Returns the screen rectangle the template would cover with its grip at original, padded
        /// by tolerance and clipped to SearchArea. For a grip of (20, 15), a 40x30 image, original
        /// (1000, 800) and tolerance 8, it gives left 959, top 767, width 67 + 16 = 83 and height
        /// 50 + 16 = 66. A point far outside gives an empty rectangle.
        /// </summary>
        private static Rectangle GetExpectedArea(Template template, System.Drawing.Point original, int tolerance)
        {
            int left = original.X - (int)Math.Round(template.Grip.X / SamplingScale) - tolerance;
            int top = original.Y - (int)Math.Round(template.Grip.Y / SamplingScale) - tolerance;
            return Rectangle.Intersect(SearchArea, new Rectangle(left, top,
                (int)Math.Ceiling(template.Image.Width / SamplingScale) + tolerance * 2,
                (int)Math.Ceiling(template.Image.Height / SamplingScale) + tolerance * 2));
        }
        /// <summary>
        /// searchArea must be the screen rectangle source was sampled from, because Bounds and
        /// Position are offset by its corner. It returns null when the template is larger than the
        /// source, since MatchTemplate needs the template to fit.
        /// </summary>
        private static MatchResult MatchSingle(Mat source, Template template, Rectangle searchArea, int identity, double threshold = MinimumConfidence)
        {
            if (source.Width < template.Image.Width || source.Height < template.Image.Height) return null;
            using (Mat comparison = new Mat())
            {
                Cv2.MatchTemplate(source, template.Image, comparison, TemplateMatchModes.SqDiffNormed);
                double bestDifference = double.MaxValue;
                Point bestPoint = default(Point);
                for (int y = 0; y < comparison.Height; y++)
                    unsafe
                    {
                        float* row = (float*)comparison.Ptr(y).ToPointer();
                        for (int x = 0; x < comparison.Width; x++)
                        {
                            double difference = row[x];
                            // NaN and infinite scores are skipped. If every score is skipped,
                            // bestDifference stays at MaxValue, the confidence becomes hugely
                            // negative and the method returns null.
                            if (!double.IsNaN(difference) && !double.IsInfinity(difference)
                                && difference < bestDifference)
                            {
                                bestDifference = difference;
                                bestPoint = new Point(x, y);
                            }
                        }
                    }
                // Example: with bestPoint (10, 6), grip (20, 15) and searchArea corner (959, 767),
                // Position is (959 + round(50), 767 + round(35)) = (1009, 802).
                double confidence = 1.0 - bestDifference;
                if (confidence < threshold) return null;
                return new MatchResult
                {
                    Identity = identity, Category = template.Category, Confidence = confidence,
                    Bounds = new Rectangle(searchArea.X + (int)Math.Round(bestPoint.X / SamplingScale),
                        searchArea.Y + (int)Math.Round(bestPoint.Y / SamplingScale),
                        (int)Math.Round(template.Image.Width / SamplingScale),
                        (int)Math.Round(template.Image.Height / SamplingScale)),
                    Position = new System.Drawing.Point(searchArea.X + (int)Math.Round((bestPoint.X + template.Grip.X) / SamplingScale),
                        searchArea.Y + (int)Math.Round((bestPoint.Y + template.Grip.Y) / SamplingScale))
                };
            }
        }
        /// <summary>
        /// With both an identity and a position, only that template is matched in a window around
        /// the position. Otherwise every region in SearchArea is scanned. A position given without
        /// an identity still filters results through IsFar.
        /// </summary>
        internal MatchResult FindTemplate(Bitmap bitmap, int expectedIdentity = -1, System.Drawing.Point? expectedPosition = null, int tolerance = 8)
        {
            Rectangle searchArea = expectedPosition.HasValue && expectedIdentity >= 0
                ? GetExpectedArea(_templates[expectedIdentity], expectedPosition.Value, tolerance) : SearchArea;
            // An empty window, such as an expected point outside SearchArea, yields null before
            // any sampling.
            if (searchArea.Width <= 0 || searchArea.Height <= 0) return null;
            using (Bitmap sampled = SampleArea(bitmap, searchArea))
            {
                Mat source = ExtractFeatures(sampled, out Mat screenMask, searchArea);
                try
                {
                    using (screenMask)
                    {
                    // The band is cleared only for a full-area sample, because its coordinates
                    // assume the mask starts at SearchArea's corner.
                    if (searchArea == SearchArea) ClearPaletteBand(source, screenMask);
                    MatchResult result = expectedIdentity < 0 ? MatchRegions(source, screenMask)
                        : MatchSingle(source, _templates[expectedIdentity], searchArea, expectedIdentity);
                    // The match, upright or rotated, is checked by its grip position against the
                    // expected point, whether or not an identity was given.
                    bool IsFar(MatchResult match) => expectedPosition.HasValue && (Math.Abs(match.Position.X - expectedPosition.Value.X)
                        > tolerance || Math.Abs(match.Position.Y - expectedPosition.Value.Y) > tolerance);
                    if (result != null && IsFar(result))
                        result = null;
                    // The rotated search runs only for open searches with no upright hit, or a hit
                    // below 0.93. It replaces the upright result only with strictly higher
                    // confidence.
                    if (expectedIdentity < 0 && (result == null || result.Confidence < 0.93))
                    {
                        MatchResult rotated = MatchRotated(source, screenMask);
                        if (rotated != null && !IsFar(rotated) && (result == null || rotated.Confidence > result.Confidence)) result = rotated;
                    }
                    // A rotated hit carries its unrotated template's index, so it advances the
                    // start order as well.
                    if (result != null && expectedIdentity < 0) _nextTemplate = (result.Identity + 1) % _templates.Count;
                    return result;
                    }
                }
                finally { source?.Dispose(); }
            }
        }
        /// <summary>
        /// Dilating with a 9x9 ellipse merges fragments within a few pixels of each other before
        /// external contours are taken. Boxes under 4x4 or with contour area under 8 are dropped.
        /// The boxes come from the dilated mask, so they may extend a few pixels beyond the real
        /// foreground.
        /// </summary>
        private static List<Rect> FindRegions(Mat screenMask)
        {
            using (Mat linked = new Mat())
            using (Mat element = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(9, 9)))
            {
                Cv2.Dilate(screenMask, linked, element);
                Cv2.FindContours(linked, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                var regions = new List<Rect>();
                foreach (Point[] contour in contours)
                {
                    Rect rect = Cv2.BoundingRect(contour);
                    if (rect.Width >= 4 && rect.Height >= 4 && Cv2.ContourArea(contour) >= 8) regions.Add(rect);
                }
                return regions;
            }
        }
        /// <summary>
        /// Grows the rectangle by padding and clamps it to the image. Region (5, 10, 30, 20) with
        /// padding 20 in a 945x321 image becomes (0, 0, 55, 50).
        /// </summary>
        private static Rect PadRegion(Rect region, Mat image, int padding)
        {
            int left = Math.Max(0, region.X - padding), top = Math.Max(0, region.Y - padding);
            return new Rect(left, top, Math.Min(image.Width, region.Right + padding) - left,
                Math.Min(image.Height, region.Bottom + padding) - top);
        }
        /// <summary>
        /// Valid only for rectangles inside a Mat sampled from SearchArea.
        /// </summary>
        private static Rectangle ToScreenRectangle(Rect r)
        {
            return new Rectangle(SearchArea.X + (int)Math.Round(r.X / SamplingScale), SearchArea.Y + (int)Math.Round(r.Y / SamplingScale),
                (int)Math.Round(r.Width / SamplingScale), (int)Math.Round(r.Height / SamplingScale));
        }
        /// <summary>
        /// Each region's foreground count, taken over its raw box, gates which templates are tried.
        /// It must lie within 0.65 to 1.5 times the template's FeatureCount, so a template with 200
        /// accepts counts from 130 to 300. The highest-confidence hit over all regions wins.
        /// </summary>
        private MatchResult MatchRegions(Mat source, Mat screenMask)
        {
            MatchResult best = null;
            var regions = FindRegions(screenMask);
            foreach (Rect rawRegion in regions)
            {
                // Lets a stop request interrupt the search between regions.
                MiniGameBot.ThrowIfStopped();
                using (Mat regionMask = new Mat(screenMask, rawRegion))
                {
                int featureCount = regionMask.CountNonZero();
                // Match a padded view of the region rather than only the connected component.
                Rect paddedRegion = PadRegion(rawRegion, source, 20);
                using (Mat padded = new Mat(source, paddedRegion))
                {
                    for (int offset = 0; offset < _templates.Count; offset++)
                    {
                        int identity = (_nextTemplate + offset) % _templates.Count;
                        Template template = _templates[identity];
                        if (featureCount < template.FeatureCount * 0.65 || featureCount > template.FeatureCount * 1.5) continue;
                        MatchResult candidate = MatchSingle(padded, template, ToScreenRectangle(paddedRegion), identity, MinimumConfidence);
                        if (candidate != null && (best == null || candidate.Confidence > best.Confidence)) best = candidate;
                    }
                }
                }
            }
            return best;
        }
        /// <summary>
        /// Bounding box of the nonzero mask pixels, padded by 2. The clones are taken before the
        /// old Mats are disposed, because img and mask are views into them.
        /// </summary>
        private static void CropToMask(Template template)
        {
            Rect box = Cv2.BoundingRect(template.Mask);
            box = PadRegion(box, template.Image, 2);
            using (Mat img = new Mat(template.Image, box)) using (Mat mask = new Mat(template.Mask, box))
            {
                Mat clippedImage = img.Clone(), clippedMask = mask.Clone();
                template.Image.Dispose();
                template.Mask.Dispose();
                template.Image = clippedImage;
                template.Mask = clippedMask;
                template.Grip = new Point(template.Grip.X - box.X, template.Grip.Y - box.Y);
            }
        }
        /// <summary>
        /// Returns the major-axis angle in degrees, between -90 and 90, from second-order central
        /// moments of the nonzero pixels, with y growing downward. A horizontal line has xy = 0 and
        /// xx &gt; yy, so it returns 0. An empty mask returns 0 with a count of 0.
        /// </summary>
        private static unsafe double GetPrincipalAxis(Mat mask, out int count)
        {
            double ax = 0, ay = 0, xx = 0, yy = 0, xy = 0;
            count = 0;
            for (int y = 0; y < mask.Height; y++)
            {
                byte* row = (byte*)mask.Ptr(y).ToPointer();
                for (int x = 0; x < mask.Width; x++) if (row[x] != 0)
                {
                    count++;
                    ax += x; ay += y; xx += x * x; yy += y * y; xy += x * y;
                }
            }
            if (count == 0) return 0;
            // Turns the raw sums into central moments by subtracting the mean terms.
            xx -= ax * ax / count; yy -= ay * ay / count; xy -= ax * ay / count;
            return 0.5 * Math.Atan2(2 * xy, xx - yy) * 180 / Math.PI;
        }
        /// <summary>
        /// Rotates about the template's centre onto a canvas that holds the rotated bounding box.
        /// At 45 degrees a 40x30 template needs ceil(0.7071 * 70) = 50 in each direction.
        /// </summary>
        private static Template RotateTemplate(Template source, double angle)
        {
            double radians = angle * Math.PI / 180;
            int width = (int)Math.Ceiling(Math.Abs(Math.Cos(radians)) * source.Image.Width + Math.Abs(Math.Sin(radians)) * source.Image.Height);
            int height = (int)Math.Ceiling(Math.Abs(Math.Sin(radians)) * source.Image.Width + Math.Abs(Math.Cos(radians)) * source.Image.Height);
            // OpenCV treats a positive angle as counter-clockwise with the origin at the top left.
            using (Mat matrix = Cv2.GetRotationMatrix2D(new Point2f(source.Image.Width / 2f, source.Image.Height / 2f), angle, 1))
            {
                // Shift the rotation into the centre of the expanded canvas.
                matrix.Set(0, 2, matrix.At<double>(0, 2) + (width - source.Image.Width) / 2d);
                matrix.Set(1, 2, matrix.At<double>(1, 2) + (height - source.Image.Height) / 2d);
                var rotated = new Template { Image = new Mat(), Mask = new Mat(), Category = source.Category };
                try
                {
                    // Background is zeroed first so the values the blur spread outside the mask do
                    // not interpolate into the rotated image.
                    using (Mat image = source.Image.Clone())
                    using (Mat backgroundMask = new Mat())
                    {
                        Cv2.BitwiseNot(source.Mask, backgroundMask);
                        image.SetTo(Scalar.All(0), backgroundMask);
                        Cv2.WarpAffine(image, rotated.Image, matrix, new Size(width, height), InterpolationFlags.Linear,
                            BorderTypes.Constant, Scalar.All(0));
                    }
                    // Nearest-neighbour warping keeps the mask at 0 and 255.
                    Cv2.WarpAffine(source.Mask, rotated.Mask, matrix, new Size(width, height), InterpolationFlags.Nearest,
                        BorderTypes.Constant, Scalar.All(0));
                    // The grip is moved through the same affine matrix, offset included, so it
                    // stays on the same feature.
                    rotated.Grip = new Point((int)Math.Round(matrix.At<double>(0, 0) * source.Grip.X
                        + matrix.At<double>(0, 1) * source.Grip.Y + matrix.At<double>(0, 2)),
                        (int)Math.Round(matrix.At<double>(1, 0) * source.Grip.X
                        + matrix.At<double>(1, 1) * source.Grip.Y + matrix.At<double>(1, 2)));
                    CropToMask(rotated);
                    return rotated;
                }
                catch { rotated.Dispose(); throw; }
            }
        }
        /// <summary>
        /// Regions are visited starting at a rotating index. Each region's own axis and foreground
        /// count steer the candidate angles and templates, and the search returns as soon as any
        /// hit reaches 0.97.
        /// </summary>
        private MatchResult MatchRotated(Mat source, Mat screenMask)
        {
            List<Rect> regions = FindRegions(screenMask);
            if (regions.Count == 0) return null;
            // Each capture starts with the next region in turn.
            MatchResult best = null;
            // The region list comes from FindContours unsorted, so the starting region depends on
            // contour order as well as on the counter.
            int start = _nextRotationRegion++ % regions.Count;
            for (int pass = 0; pass < regions.Count; pass++)
            {
                MiniGameBot.ThrowIfStopped();
                Rect rawRegion = regions[(start + pass) % regions.Count];
                using (Mat rowMask = new Mat(screenMask, rawRegion))
                {
                int featureCount;
                double rowAngle = GetPrincipalAxis(rowMask, out featureCount);
                Rect paddedRegion = PadRegion(rawRegion, source, 20);
                Rectangle searchArea = ToScreenRectangle(paddedRegion);
                using (Mat padded = new Mat(source, paddedRegion))
                {
                    var templateIndexes = new List<int>();
                    for (int index = 0; index < _templates.Count; index++)
                        if (featureCount >= _templates[index].FeatureCount * 0.65
                            && featureCount <= _templates[index].FeatureCount * 1.5) templateIndexes.Add(index);
                    // Templates whose FeatureCount is closest to the region's count in ratio are
                    // tried first. For a count of 180, a template with 200 scores |ln 0.9| ≈ 0.105
                    // and is tried before one with 150, which scores |ln 1.2| ≈ 0.182.
                    templateIndexes.Sort((left, right) => Math.Abs(Math.Log((double)featureCount /
                        _templates[left].FeatureCount)).CompareTo(Math.Abs(Math.Log((double)featureCount /
                        _templates[right].FeatureCount))));
                    foreach (int index in templateIndexes)
                    {
                        MiniGameBot.ThrowIfStopped();
                        Template template = _templates[index];
                        // The list holds 10 axis-aligned guesses plus 24 sweep angles, 34
                        // rotate-and-match passes per template, and duplicates are possible. With
                        // an Axis of 30 and rowAngle 10 the guesses start at 20, 12, 28, 4 and 36,
                        // then repeat offset by 180.
                        List<double> angles = new List<double>();

                        // Mirrored tiles produce the same mask as their axis rotated by 180 degrees.
                        // Also tolerate blur-induced axis errors by testing local neighbours.
                        foreach (int baseRotation in new[] { 0, 180 })
                            foreach (int neighbour in new[] { 0, -8, 8, -16, 16 })
                                angles.Add(template.Axis - rowAngle + baseRotation + neighbour);

                        // Coarse global sweep in 15-degree steps.
                        for (int angle = 0; angle < 360; angle += 15) angles.Add(angle);

                        // bestForTemplate records the best angle above 0.55 even when the hit is
                        // below MinimumConfidence, to seed the refinement. Only hits of at least
                        // 0.8 can become best.
                        double bestForTemplate = 0.55, bestAngle = 0;
                        foreach (double angle in angles)
                        {
                            using (Template rotated = RotateTemplate(template, angle))
                            {
                                MatchResult candidate = MatchSingle(padded, rotated, searchArea, index, 0.55);
                                if (candidate == null) continue;
                                if (candidate.Confidence > bestForTemplate) { bestForTemplate = candidate.Confidence; bestAngle = angle; }
                                if (candidate.Confidence >= MinimumConfidence && (best == null || candidate.Confidence > best.Confidence)) best = candidate;
                                if (best != null && best.Confidence >= 0.97) return best;
                            }
                        }
                        // A promising but imperfect angle is refined by ±2, ±4 and ±6 degrees, now
                        // requiring MinimumConfidence.
                        if (bestForTemplate > 0.55 && bestForTemplate < 0.97)
                            for (int delta = -6; delta <= 6; delta += 2)
                            {
                                if (delta == 0) continue;
                                using (Template rotated = RotateTemplate(template, bestAngle + delta))
                                {
                                    MatchResult candidate = MatchSingle(padded, rotated, searchArea, index, MinimumConfidence);
                                    if (candidate != null && (best == null || candidate.Confidence > best.Confidence)) best = candidate;
                                    if (best != null && best.Confidence >= 0.97) return best;
                                }
                            }
                    }
                }
                }
            }
            return best;
        }
        /// <summary>
        /// True when more than 12 reduced-scale foreground pixels remain after the band is cleared.
        /// </summary>
        internal bool HasSearchPattern(Bitmap bitmap)
        {
            using (Bitmap sampled = SampleArea(bitmap, SearchArea))
            {
                Mat source = ExtractFeatures(sampled, out Mat screenMask, SearchArea);
                try
                {
                    using (screenMask)
                    {
                    ClearPaletteBand(source, screenMask);
                    return screenMask.CountNonZero() > 12;
                    }
                }
                finally { source?.Dispose(); }
            }
        }
        /// <summary>
        /// Zeroes a strip up to 780x6 at the top of the reduced image, then seven triangles in both
        /// Mats. For x = 0, cell_x is 491.25, so the apex is at (round(-5.25), 291) = (-5, 291) and
        /// the base corners are at (-86, 342) and (76, 342). The same x formula appears in
        /// GetSlotPosition.
        /// </summary>
        private static void ClearPaletteBand(Mat source, Mat screenMask)
        {
            Rect band = new Rect(0, 0, Math.Min(screenMask.Width, 780),
                Math.Min(screenMask.Height, 6));
            using (Mat source_band = new Mat(source, band))
            using (Mat mask_band = new Mat(screenMask, band))
            {
                source_band.SetTo(Scalar.All(0));
                mask_band.SetTo(Scalar.All(0));
                for (int x = 0; x < 7; x++)
                {
                    double cell_x = (393 + 202.5 * x) * 1.25;
                    Point[] diamond = {
                        new Point((int)Math.Round((cell_x - SearchArea.X) * SamplingScale),
                                  (int)Math.Round((1055 - SearchArea.Y) * SamplingScale)),
                        new Point((int)Math.Round((cell_x - 135 - SearchArea.X) * SamplingScale),
                                  (int)Math.Round((1140 - SearchArea.Y) * SamplingScale)),
                        new Point((int)Math.Round((cell_x + 135 - SearchArea.X) * SamplingScale),
                                  (int)Math.Round((1140 - SearchArea.Y) * SamplingScale)) };
                    Cv2.FillConvexPoly(screenMask, diamond, Scalar.All(0));
                    Cv2.FillConvexPoly(source, diamond, Scalar.All(0));
                }
            }
        }
        /// <summary>
        /// Builds an uncropped template from the screen around a point. The default box runs from
        /// original - 26 to original + 27, clipped to SearchArea. For original (1000, 800), area is
        /// (974, 774, 53, 53), which samples to 32x32, and the grip is (round(15.6), round(15.6)) =
        /// (16, 16). Category is -1, and Axis and FeatureCount are not set. The caller owns the
        /// result.
        /// </summary>
        internal Template CaptureTemplate(Bitmap bitmap, System.Drawing.Point original, Rectangle? tokenArea = null)
        {
            var area = Rectangle.Intersect(SearchArea, tokenArea ?? Rectangle.FromLTRB(
                original.X - 26, original.Y - 26, original.X + 27, original.Y + 27));
            using (Bitmap sampled = SampleArea(bitmap, area))
            {
            Template template = new Template { Category = -1, OriginalPosition = original,
                Grip = new Point((int)Math.Round((original.X - area.X) * SamplingScale),
                                 (int)Math.Round((original.Y - area.Y) * SamplingScale)) };
            template.Image = ExtractFeatures(sampled, out template.Mask, area);
            return template;
            }
        }
        internal bool VerifyTemplateAt(Bitmap bitmap, Template template, System.Drawing.Point position)
        {
            // The search covers both the new position and the template's capture position, so a
            // template still sitting where it was captured is found there. It then fails the
            // 8-pixel check unless the two points are close.
            var area = Rectangle.Union(GetExpectedArea(template, position, 8), GetExpectedArea(template, template.OriginalPosition, 8));
            if (area.Width <= 0 || area.Height <= 0 || template.Mask.CountNonZero() < 8) return false;
            using (Bitmap sampled = SampleArea(bitmap, area))
            {
                Mat source = ExtractFeatures(sampled, out Mat screenMask, area);
                try
                {
                    using (screenMask)
                    {
                    MatchResult result = MatchSingle(source, template, area, -1);
                    return result != null && Math.Abs(result.Position.X - position.X) <= 8
                        && Math.Abs(result.Position.Y - position.Y) <= 8;
                    }
                }
                finally { source?.Dispose(); }
            }
        }
        /// <summary>
        /// Picks a foreground point and a destination where a box of the same region size overlaps
        /// the least foreground. When it finds none, it returns false with both points left Empty.
        /// </summary>
        internal bool TryLocateTarget(Bitmap bitmap, out System.Drawing.Point tile, out System.Drawing.Point cell)
        {
            tile = cell = System.Drawing.Point.Empty;
            using (Bitmap sampled = SampleArea(bitmap, SearchArea))
            {
            Mat source = ExtractFeatures(sampled, out Mat screenMask, SearchArea);
            try
            {
            using (screenMask)
            using (Mat linked = new Mat())
            using (Mat element = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(9, 9)))
            {
                ClearPaletteBand(source, screenMask);
                Cv2.Dilate(screenMask, linked, element);
                Cv2.FindContours(linked, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                var regions = new List<Rect>();
                foreach (Point[] contour in contours)
                {
                    Rect rect = Cv2.BoundingRect(contour);
                    if (rect.Width >= 4 && rect.Height >= 4 && Cv2.ContourArea(contour) >= 8) regions.Add(rect);
                }
                // Reading order keeps the rotation through regions deterministic.
                regions.Sort((a, b) => a.Y == b.Y ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
                if (regions.Count == 0) return false;

                // Rotate through the regions and through a 3x3 grid of pick points inside each one.
                Rect region = regions[_nextScatter++ % regions.Count];
                double pickX = region.X + region.Width * (0.25 + 0.25 * (_nextScatter % 3));
                double pickY = region.Y + region.Height * (0.25 + 0.25 * (_nextScatter / 3 % 3));
                double best = double.MaxValue;
                Point stem = default(Point);
                // A candidate must be foreground, at least 2 pixels from the left and right edges
                // and 1 from the top and bottom, and have at least two foreground 4-neighbours. It
                // must not have foreground both 2 pixels left and 2 pixels right. The candidate
                // nearest the pick point wins.
                for (int y = region.Top; y < region.Bottom; y++) for (int x = region.Left; x < region.Right; x++) if (screenMask.At<byte>(y, x) != 0 && x >= 2 && x < screenMask.Width - 2 && y >= 1 && y < screenMask.Height - 1)
                {
                    int support = (screenMask.At<byte>(y, x - 1) != 0 ? 1 : 0) + (screenMask.At<byte>(y, x + 1) != 0 ? 1 : 0)
                        + (screenMask.At<byte>(y - 1, x) != 0 ? 1 : 0) + (screenMask.At<byte>(y + 1, x) != 0 ? 1 : 0);
                    if (support < 2 || (screenMask.At<byte>(y, x - 2) != 0 && screenMask.At<byte>(y, x + 2) != 0)) continue;
                    double dx = x - pickX, dy = y - pickY;
                    double distance = dx * dx + dy * dy;
                    if (distance < best) { best = distance; stem = new Point(x, y); }
                }
                if (best == double.MaxValue) return false;
                // Oversized regions are replaced by a 130 px box around the chosen point.
                Rect test = region;
                // The 130-pixel size is in reduced pixels, about 217 screen pixels.
                if (test.Width > 130 || test.Height > 130) test = new Rect(stem.X - 65, stem.Y - 65, 130, 130);

                int bestCount = int.MaxValue; double bestDistance = -1; Point bestStem = default(Point);
                // Destination stems lie on a grid with x from 25 in steps of 45 and y from 55 in
                // steps of 35. Each keeps the box's offset from the stem. Boxes are rejected near
                // the left, top or right edges, when they reach the line (1055 - 570) * 0.6 = 291,
                // or when the stem would move less than 60 pixels, since 3600 is 60 squared.
                for (int y = 55; y < source.Height - 20; y += 35) for (int x = 25; x < source.Width - 20; x += 45)
                {
                    Rect offset = new Rect(test.X + x - stem.X, test.Y + y - stem.Y, test.Width, test.Height);
                    if (offset.X < 4 || offset.Y < 40 || offset.Right >= source.Width - 4) continue;

                    // Clicking the palette is never a placement.
                    if (offset.Bottom >= (1055 - SearchArea.Y) * SamplingScale) continue;

                    double gripDistance = (x - stem.X) * (x - stem.X) + (y - stem.Y) * (y - stem.Y);
                    if (gripDistance < 3600) continue;
                    using (Mat baseOverlap = new Mat(screenMask, offset))
                    {
                        int count = baseOverlap.CountNonZero();
                        // Ties on overlap count prefer the farther destination.
                        if (count < bestCount || (count == bestCount && gripDistance > bestDistance))
                        {
                            bestCount = count; bestDistance = gripDistance;
                            bestStem = new Point(x, y);
                        }
                    }
                }
                // A negative distance means every grid point was rejected.
                if (bestDistance < 0) return false;
                // Example: a stem at (100, 50) maps to (500 + 167, 570 + 83) = (667, 653).
                tile = new System.Drawing.Point(SearchArea.X + (int)Math.Round(stem.X / SamplingScale), SearchArea.Y + (int)Math.Round(stem.Y / SamplingScale));
                cell = new System.Drawing.Point(SearchArea.X + (int)Math.Round(bestStem.X / SamplingScale), SearchArea.Y + (int)Math.Round(bestStem.Y / SamplingScale));
                return true;
            }
            }
            finally { source?.Dispose(); }
            }
        }
        /// <summary>
        /// Index 0 gives x = 491, and index 2 gives x = round(997.5 * 1.25) = 1247; y is fixed at
        /// 1135.
        /// </summary>
        internal static System.Drawing.Point GetSlotPosition(int m) { return new System.Drawing.Point((int)Math.Round((393 + 202.5 * m) * 1.25), 1135); }
        /// <summary>
        /// The constructor's catch also calls this, so it can run on a partly filled list with
        /// _anchor still null.
        /// </summary>
        public void Dispose()
        {
            _anchor?.Dispose();
            foreach (Template template in _templates) template.Dispose();
            _templates.Clear();
        }
    }
}
