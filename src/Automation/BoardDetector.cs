/*
 * Reads a game client capture and reports whether the board HUD is shown, whether its header bar
 * is full, and where the disc and stains are. Each bitmap is first reduced to a 768x461 BGR frame,
 * so every rectangle and offset below is in that space, and the header match supplies a small
 * offset that shifts every later region. The detector keeps one flag between calls, which makes
 * the first disc search after the board appears start at the centre. LayoutMetrics maps a 1..100
 * preset to size ranges. CardMemory builds up per-position colours for a 12-card pairing board
 * from successive snapshots and picks cards to turn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using CvPoint = OpenCvSharp.Point;
using CvSize = OpenCvSharp.Size;

namespace Automation
{
    /// <summary>
    /// Finds the board HUD in a capture by grayscale template matching of its header progress bar, checks the
    /// board background colour, then locates the disc and the stains on the board.
    /// </summary>
    internal sealed class BoardDetector : IDisposable
    {
        /// <summary>
        /// Header bar widths, matched by index to the templates ProgressBar1..3.png loaded in the
        /// constructor.
        /// </summary>
        private static readonly int[] ProgressWidths = { 191, 212, 180 };
        private readonly Mat _motor;
        private readonly List<Mat> _headers = new List<Mat>();
        private bool _preferCenter = true;

        /// <summary>
        /// Scales the canonical 768x461 region at (256,130) from a 1280-wide reference by the
        /// client width only. For example, width 1920 gives scale 1.5 and the rectangle
        /// (384,195,1152,692).
        /// </summary>
        internal static Rectangle ScaleRegion(Size clientSize)
        {
            double scale = clientSize.Width / 1280d;
            return new Rectangle(
                (int)Math.Round(256 * scale),
                (int)Math.Round(130 * scale),
                (int)Math.Round(768 * scale),
                (int)Math.Round(461 * scale));
        }

        internal BoardDetector()
        {
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "World", "Russia");
            _motor = Cv2.ImRead(Path.Combine(root, "MotorCart.png"), ImreadModes.Grayscale);
            try
            {
                for (int i = 1; i <= ProgressWidths.Length; i++)
                    _headers.Add(Cv2.ImRead(Path.Combine(root, "ProgressBar" + i + ".png"), ImreadModes.Grayscale));
                // If any template is empty, the object is disposed and the exception is rethrown,
                // so a constructed detector always holds all templates.
                if (_motor.Empty() || _headers.Exists(delegate (Mat m) { return m.Empty(); }))
                    throw new InvalidOperationException("Russia visual templates failed to load.");
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// The returned Mat belongs to the caller. A four-channel bitmap has its alpha dropped; any
        /// other bitmap is copied as it is, then shrunk with area interpolation.
        /// </summary>
        private static Mat Frame(Bitmap bitmap)
        {
            using (Mat source = BitmapConverter.ToMat(bitmap))
            using (Mat bgra = new Mat())
            {
                if (source.Channels() == 4) Cv2.CvtColor(source, bgra, ColorConversionCodes.BGRA2BGR);
                else source.CopyTo(bgra);
                Mat canonical = new Mat();
                Cv2.Resize(bgra, canonical, new CvSize(768, 461), 0, 0, InterpolationFlags.Area);
                return canonical;
            }
        }

        /// <summary>
        /// Returns the peak normalized correlation and its top-left point, moved from search-region
        /// coordinates back to frame coordinates. The search rectangle must lie inside the frame
        /// and be at least as large as the template. A NaN peak, which a flat region can produce,
        /// counts as 0.
        /// </summary>
        private static double Best(Mat frame, Mat template, Rect search, out CvPoint point)
        {
            double confidence;
            using (Mat region = new Mat(frame, search))
            using (Mat matches = new Mat())
            {
                Cv2.MatchTemplate(region, template, matches, TemplateMatchModes.CCoeffNormed);
                CvPoint minP, maxP;
                Cv2.MinMaxLoc(matches, out double min, out confidence, out minP, out maxP);
                maxP.X += search.X;
                maxP.Y += search.Y;
                point = maxP;
                confidence = double.IsNaN(confidence) ? 0 : confidence;
            }
            return confidence;
        }

        private bool VisibleCore(Mat frame, Mat gray, out Point header, out int width)
        {
            header = Point.Empty; width = 0;
            double best = 0;
            CvPoint bestPoint = default(CvPoint);
            // Keeps the template with the highest score; a tie keeps the earlier one. The width
            // from the winning index is what IsComplete later scans.
            for (int i = 0; i < _headers.Count; i++)
            {
                CvPoint point;
                double confidence = Best(gray, _headers[i], new Rect(405, 13, 200, 56), out point);
                if (confidence > best)
                {
                    best = confidence;
                    bestPoint = point;
                    width = ProgressWidths[i];
                }
            }
            // The header must sit within 5 px of its native position.
            if (best < 0.92 || Math.Abs(bestPoint.X - 410) > 5 || Math.Abs(bestPoint.Y - 18) > 5) return false;
            // The offset is the match minus the native position. For example, a match at (412,16)
            // gives header (2,-2), so the board slot starts at (127,88).
            header = new Point(bestPoint.X - 410, bestPoint.Y - 18);
            int cx = 125 + header.X, cy = 90 + header.Y;
            using (Mat slot = new Mat(frame, new Rect(cx, cy, 517, 330)))
            using (Mat mask = new Mat())
            {
                Cv2.InRange(slot, new Scalar(80, 135, 185), new Scalar(175, 225, 255), mask);
                // More than 55% of the 517x330 slot, which is at least 93,836 pixels, must fall in
                // the board background range.
                return Cv2.CountNonZero(mask) > slot.Width * slot.Height * 0.55;
            }
        }

        /// <summary>
        /// Runs the same visibility test as Detect but leaves the centre-first flag unchanged.
        /// </summary>
        internal bool ContainsBoard(Bitmap bitmap)
        {
            if (bitmap == null) return false;
            using (Mat frame = Frame(bitmap))
            using (Mat gray = new Mat())
            {
                Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
                Point header;
                int width;
                return VisibleCore(frame, gray, out header, out width);
            }
        }

        internal VisionResult Detect(Bitmap bitmap)
        {
            VisionResult result = new VisionResult();
            if (bitmap == null) return result;
            using (Mat frame = Frame(bitmap))
            using (Mat gray = new Mat())
            {
                Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
                Point header;
                int width;
                if (!VisibleCore(frame, gray, out header, out width))
                {
                    // Losing the board re-arms the centre-first search for the next time it
                    // appears.
                    _preferCenter = true;
                    return result;
                }
                result.Visible = true;
                // Same rectangle as the slot tested in VisibleCore; the two sets of constants must
                // change together.
                result.Board = new Rectangle(125 + header.X, 90 + header.Y, 517, 330);
                result.Complete = IsComplete(frame, header, width);
                CvPoint selected = default(CvPoint);
                // The first read after the board appears looks at the centre first; otherwise the whole board is searched.
                bool preferCenter = _preferCenter;
                _preferCenter = false;
                // When the flag is already cleared, confidence starts at 0, so the whole-board
                // search below always runs.
                double confidence = preferCenter ? Best(gray, _motor, new Rect(340 + header.X, 215 + header.Y, 90, 80), out selected) : 0;
                if (confidence < 0.94) confidence = Best(gray, _motor, new Rect(result.Board.X, result.Board.Y,
                    result.Board.Width, result.Board.Height), out selected);
                // A score between 0.87 and 0.94 from the whole-board search is still accepted;
                // only the centre search needs 0.94.
                if (confidence < 0.87) return result;
                using (Mat motor = new Mat(frame, new Rect(selected.X, selected.Y, _motor.Width, _motor.Height)))
                using (Mat mask = new Mat())
                {
                    Cv2.InRange(motor, new Scalar(25, 70, 15), new Scalar(150, 230, 150), mask);
                    // A second check: the template-sized patch at the match must contain at least
                    // 90 pixels in the disc colour range.
                    if (Cv2.CountNonZero(mask) < 90) return result;
                }
                result.HasDisc = true;
                // The disc point is a fixed offset from the template's top-left corner.
                result.Disc = new Point(selected.X + 17, selected.Y + 12);
                result.Stains = FindStains(frame, result.Board, result.Disc);
            }
            return result;
        }

        /// <summary>
        /// Counts the header columns whose rows hold at least two bright gold pixels; the bar is complete when
        /// all but one column of its width are covered.
        /// </summary>
        private static bool IsComplete(Mat frame, Point o, int width)
        {
            int covered = 0;
            // Scans exactly width columns and rows 39 to 42, four rows per column. In Vec3b, Item2
            // is red, Item1 green and Item0 blue. For width 191, at least 190 columns must count
            // as covered.
            for (int x = 195 + o.X; x < 195 + width + o.X; x++)
            {
                int gold = 0;
                for (int y = 39 + o.Y; y < 43 + o.Y; y++)
                {
                    Vec3b c = frame.At<Vec3b>(y, x);
                    if (c.Item2 > 210 && c.Item1 > 110 && c.Item1 < 220 && c.Item0 < 170) gold++;
                }
                if (gold >= 2) covered++;
            }
            return covered >= width - 1;
        }

        /// <summary>
        /// Masks dark stain colours inside the board, blanks the eight column lines and the area around the disc,
        /// opens the mask and returns one point per remaining contour of at least 5 px area.
        /// </summary>
        private static Point[] FindStains(Mat frame, Rectangle b, Point shift)
        {
            using (Mat mask = new Mat(frame.Size(), MatType.CV_8UC1, Scalar.Black))
            {
                // The range test writes through a view of the mask inset by one pixel, so the
                // board border never enters the mask.
                using (Mat from = new Mat(frame, new Rect(b.X + 1, b.Y + 1, b.Width - 2, b.Height - 2)))
                using (Mat to = new Mat(mask, new Rect(b.X + 1, b.Y + 1, b.Width - 2, b.Height - 2)))
                    Cv2.InRange(from, new Scalar(0, 10, 30), new Scalar(93, 137, 175), to);
                // Nine 5-pixel strips, c = 0 to 8, including both board edges. For width 517, c =
                // 1 gives x = b.X + 65, and the strip covers b.X+63 to b.X+67.
                for (int c = 0; c <= 8; c++)
                {
                    int x = b.X + (int)Math.Round(c * b.Width / 8.0);
                    Cv2.Rectangle(mask, new Rect(Math.Max(0, x - 2), b.Y, 5, b.Height), Scalar.Black, -1);
                }
                // Blanks a 110x116 box that starts 38 px left of and 34 px above the disc point,
                // clipped to the frame, so the disc itself is never reported as a stain.
                Rectangle protect = Rectangle.Intersect(new Rectangle(0, 0, frame.Width, frame.Height),
                    new Rectangle(shift.X - 38, shift.Y - 34, 110, 116));
                Cv2.Rectangle(mask, new Rect(protect.X, protect.Y, protect.Width, protect.Height), Scalar.Black, -1);
                using (Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new CvSize(3, 3)))
                {
                    // A 3x3 opening removes specks and lines thinner than three pixels before
                    // contours are traced.
                    Cv2.MorphologyEx(mask, mask, MorphTypes.Open, kernel);
                    Cv2.FindContours(mask, out CvPoint[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                    List<Point> found = new List<Point>();
                    foreach (CvPoint[] contour in contours)
                    {
                        // A contour's M00 equals its area, so skipping areas below 5 also rules
                        // out a division by zero in the centroid.
                        if (Cv2.ContourArea(contour) < 5) continue;
                        Moments m = Cv2.Moments(contour);
                        CvPoint p = new CvPoint((int)Math.Round(m.M10 / m.M00), (int)Math.Round(m.M01 / m.M00));
                        // A centroid outside its contour is moved to the nearest contour point.
                        if (Cv2.PointPolygonTest(contour, new Point2f(p.X, p.Y), false) < 0)
                        {
                            // Distances are measured from the original centroid, which stays fixed
                            // in boundary while p is overwritten. This gives the nearest contour
                            // vertex, for example for a C-shaped stain.
                            double best = double.MaxValue;
                            CvPoint boundary = p;
                            foreach (CvPoint q in contour)
                            {
                                double distance = (q.X - boundary.X) * (q.X - boundary.X) +
                                    (q.Y - boundary.Y) * (q.Y - boundary.Y);
                                if (distance < best) { best = distance; p = q; }
                            }
                        }
                        found.Add(new Point(p.X, p.Y));
                    }
                    return found.ToArray();
                }
            }
        }

        /// <summary>
        /// Releases the header templates and the disc template.
        /// </summary>
        public void Dispose()
        {
            foreach (Mat m in _headers) m.Dispose();
            _motor.Dispose();
        }
    }

    /// <summary>Ranges scaled by a 1..100 preset; lower presets give larger values.</summary>
    internal static class LayoutMetrics
    {
        internal static (int, int) GetBoardSize(int preset)
        {
            // The preset is clamped to 1..100, so f runs from 1 at preset 1 down to 0 at preset
            // 100. Preset 50 gives f ≈ 0.505 and the pair (101,151).
            double f = (100 - Math.Max(1, Math.Min(100, preset))) / 99.0;
            return ((int)Math.Round(50 + 100 * f), (int)Math.Round(100 + 100 * f));
        }

        internal static (int, int) GetPanelSize(int preset)
        {
            double f = (100 - Math.Max(1, Math.Min(100, preset))) / 99.0;
            // Gives (500,700) at preset 1 and (20,50) at preset 100.
            return ((int)Math.Round(20 + 480 * f), (int)Math.Round(50 + 650 * f));
        }
    }

    /// <summary>
    /// Keeps one remembered colour per position in Known and a matched flag per position in
    /// Matched. Both are indexed 0..11 and only ever set, never cleared.
    /// </summary>
    internal sealed class CardMemory
    {
        /// <summary>
        /// A stable board with all twelve faces showing, no unknown colour and every colour exactly twice is
        /// learned as a whole.
        /// </summary>
        internal bool TryLearnFullBoard(BoardSnapshot now)
        {
            if (!now.IsBoard || !now.IsStable || now.FaceCount != 12) return false;
            // Counts indexed by the enum value. Indices 1 to 6 must each appear exactly twice, so
            // the twelve faces form six pairs.
            int[] counts = new int[7];
            for (int i = 0; i < 12; i++) counts[(int)now.Colours[i]]++;
            if (counts[(int)CardColour.Unknown] != 0) return false;
            for (int colour = 1; colour < counts.Length; colour++) if (counts[colour] != 2) return false;
            RecordFaces(now);
            return true;
        }

        /// <summary>
        /// Learns every face-up position, whether or not the read was stable.
        /// </summary>
        internal void RecordFaces(BoardSnapshot board)
        {
            for (int i = 0; i < 12; i++)
                if (board.Sides[i] == Visibility.Face) LearnFace(i, board.Colours[i]);
        }

        /// <summary>Learns faces that show the same colour in two consecutive board reads.</summary>
        internal void RecordStableFaces(BoardSnapshot now, BoardSnapshot previous)
        {
            if (previous == null || !now.IsBoard || !previous.IsBoard) return;
            for (int i = 0; i < 12; i++)
                if (now.Sides[i] == Visibility.Face && previous.Sides[i] == Visibility.Face && now.Colours[i] == previous.Colours[i])
                    LearnFace(i, now.Colours[i]);
        }

        private void LearnFace(int index, CardColour colour)
        {
            if (colour == CardColour.Unknown) return;
            // Learning the same colour again changes nothing; a different colour at a known
            // position throws instead of overwriting it.
            if (Known[index] != CardColour.Unknown && Known[index] != colour)
                throw new InvalidOperationException("Conflicting cached Russia face at position " + (index + 1) + ".");
            Known[index] = colour;
        }

        internal void MarkIfSameKnown(int first, int second)
        {
            // Only a known first colour can mark, and both positions are marked together.
            if (Known[first] != CardColour.Unknown && Known[first] == Known[second]) Matched[first] = Matched[second] = true;
        }

        internal readonly CardColour[] Known = new CardColour[12];
        internal readonly bool[] Matched = new bool[12];

        internal int MatchedCount
        {
            get { int n = 0; foreach (bool m in Matched) if (m) n++; return n; }
        }

        internal bool AllKnown
        {
            get { foreach (CardColour c in Known) if (c == CardColour.Unknown) return false; return true; }
        }

        /// <summary>
        /// Picks at random one unmatched pair of hidden cards whose colours are both known and equal, in random order.
        /// </summary>
        internal bool PickMatchingPair(BoardSnapshot board, System.Random random, out int first, out int second)
        {
            first = second = -1;
            int visible = 0;
            // Reservoir sampling: the k-th qualifying pair replaces the choice with probability
            // 1/k. With three candidates, each ends up chosen with probability 1/3. The order of
            // the pair is then flipped by a coin toss.
            for (int i = 0; i < 12; i++)
                for (int j = i + 1; j < 12; j++)
                    if (!Matched[i] && !Matched[j] && Known[i] != CardColour.Unknown && Known[j] != CardColour.Unknown &&
                        board.Sides[i] == Visibility.Hidden && board.Sides[j] == Visibility.Hidden && Known[i] == Known[j])
                        if (random.Next(++visible) == 0) { first = i; second = j; }
            if (first < 0) return false;
            if (random.Next(2) == 0) { int swapped = first; first = second; second = swapped; }
            return true;
        }

        /// <summary>The hidden, unmatched card of the same known colour; -1 when there is none.</summary>
        internal int FindKnownTwin(int index, BoardSnapshot board)
        {
            // Returns the lowest matching index, and always -1 when the colour at index is
            // unknown.
            for (int i = 0; i < 12; i++)
                if (i != index && !Matched[i] && Known[index] != CardColour.Unknown && Known[i] == Known[index] &&
                    board.Sides[i] == Visibility.Hidden) return i;
            return -1;
        }

        /// <summary>A random hidden, unmatched card whose colour is not known yet, other than <paramref name="except"/>.</summary>
        internal int PickUnknownCard(BoardSnapshot board, System.Random random, int except = -1)
        {
            // Uses the same 1/k reservoir choice as PickMatchingPair, so each eligible card is
            // equally likely; -1 when none qualify.
            int picked = -1, candidates = 0;
            for (int i = 0; i < 12; i++)
                if (i != except && !Matched[i] && Known[i] == CardColour.Unknown && board.Sides[i] == Visibility.Hidden)
                    if (random.Next(++candidates) == 0) picked = i;
            return picked;
        }

        /// <summary>Marks two unmatched face-up cards of the same known colour as matched.</summary>
        internal void MarkMatchedPairs(BoardSnapshot board)
        {
            // Only face-up cards count here, unlike the hidden cards in the picking methods. The
            // break ends only the inner loop, so each i pairs with the first qualifying j. With
            // three face-up cards of one colour, only the first two are marked.
            for (int i = 0; i < 12; i++)
                for (int j = i + 1; j < 12; j++)
                    if (!Matched[i] && !Matched[j] && board.Sides[i] == Visibility.Face && board.Sides[j] == Visibility.Face &&
                        Known[i] != CardColour.Unknown && Known[i] == Known[j])
                        { Matched[i] = Matched[j] = true; break; }
        }
    }
}
