/*
 * Turns a screenshot and a grid of twelve card rectangles into a BoardSnapshot. HasCardEdges first
 * checks that enough rectangles sit on visible card borders. Only then are all twelve cards scaled
 * into one 192×192 working bitmap, four per row and three rows, and read through a locked pixel
 * buffer. Each cell's top strip decides whether the card is a back, a light face or unknown, and a
 * light face's centre is then voted into a colour. If the layout cannot be confirmed, every card
 * is counted as unknown.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Automation
{
    /// <summary>
    /// Reads the twelve cards of a board: each card is scaled into a 48×64 cell, a green back means hidden,
    /// a light face is classified by the dominant hue of its centre.
    /// </summary>
    internal static class BoardReader
    {
        /// <summary>
        /// Every card ends up counted in exactly one of HiddenCount, FaceCount or UnknownCount;
        /// Sides and Colours are written only for hidden and face cards, so unknown entries keep
        /// their default values.
        /// </summary>
        internal static unsafe BoardSnapshot ReadBoard(Bitmap screenshot, CardGrid grid)
        {
            BoardSnapshot result = new BoardSnapshot();
            if (screenshot == null)
            {
                result.UnknownCount = 12;
                return result;
            }
            int framed = 0;
            foreach (Rectangle card in grid.Cards)
                if (HasCardEdges(screenshot, card)) framed++;
            // At least ten of the twelve rectangles must show edges, so one or two covered cards
            // do not reject the board.
            result.HasCardLayout = framed >= 10;
            if (!result.HasCardLayout)
            {
                result.UnknownCount = 12;
                return result;
            }
            using (Bitmap cells = new Bitmap(192, 192, PixelFormat.Format24bppRgb))
            {
                using (Graphics graphics = Graphics.FromImage(cells))
                {
                    graphics.InterpolationMode = InterpolationMode.Bilinear;
                    for (int i = 0; i < 12; i++)
                    {
                        Rectangle card = grid.Cards[i];
                        // One card reaching past the screenshot discards the whole read as twelve
                        // unknowns, even if earlier cells were already drawn.
                        if (card.Left < 0 || card.Top < 0 || card.Right > screenshot.Width || card.Bottom > screenshot.Height)
                        {
                            result.UnknownCount = 12;
                            return result;
                        }
                        // Card i goes to column i % 4 and row i / 4 of the working bitmap, scaled
                        // to 48×64 whatever its size; card 6, for example, lands at (96, 64).
                        graphics.DrawImage(screenshot, new Rectangle(i % 4 * 48, i / 4 * 64, 48, 64), card, GraphicsUnit.Pixel);
                    }
                }
                // The Graphics is disposed before locking, so all drawing is finished when the
                // bits are read; the finally unlocks even if classification throws.
                BitmapData data = cells.LockBits(new Rectangle(0, 0, cells.Width, cells.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    byte* scan0 = (byte*)data.Scan0;
                    for (int i = 0; i < 12; i++)
                    {
                        int left = i % 4 * 48;
                        int top = i / 4 * 64;
                        int greenBack = 0, lightFace = 0, sampled = 0;
                        // The top strip, rows 3 to 11 and columns 4 to 43 of the cell, gives 360
                        // samples that decide between back, face and neither.
                        for (int y = 3; y < 12; y++)
                        {
                            for (int x = 4; x < 44; x++)
                            {
                                // Rows are addressed through Stride, and each 24-bit pixel is
                                // stored blue, green, red.
                                byte* pixel = scan0 + (top + y) * data.Stride + (left + x) * 3;
                                int blue = pixel[0], green = pixel[1], red = pixel[2];
                                if (green > 105 && green > red + 20 && green > blue + 35) greenBack++;
                                if (red > 155 && green > 155 && blue > 145 &&
                                    Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue)) < 50) lightFace++;
                                sampled++;
                            }
                        }
                        // A back needs at least 60% green samples (216 of 360); it is tested
                        // first, so a strip passing both tests counts as hidden.
                        if (greenBack * 100 >= sampled * 60)
                        {
                            result.Sides[i] = Visibility.Hidden;
                            result.HiddenCount++;
                            continue;
                        }
                        // A face needs at least 65% pale, near-grey samples (234 of 360); anything
                        // else is counted as unknown.
                        if (lightFace * 100 < sampled * 65)
                        {
                            result.UnknownCount++;
                            continue;
                        }

                        int[] votes = new int[7];
                        int neutral = 0;
                        // The centre block, rows 18 to 48 and columns 9 to 39, gives 961 pixels;
                        // each may count as dark neutral, cast a hue vote, both or neither.
                        for (int y = 18; y < 49; y++)
                        {
                            for (int x = 9; x < 40; x++)
                            {
                                byte* pixel = scan0 + (top + y) * data.Stride + (left + x) * 3;
                                int blue = pixel[0], green = pixel[1], red = pixel[2];
                                int max = Math.Max(red, Math.Max(green, blue));
                                int min = Math.Min(red, Math.Min(green, blue));
                                int chroma = max - min;
                                // Neutral means darker than 170 with chroma under 45/255 of max;
                                // Math.Max(1, max) keeps a pure black pixel counted, since 0 < 45
                                // holds.
                                if (max < 170 && chroma * 255 < Math.Max(1, max) * 45) neutral++;
                                // Only pixels brighter than 55 with chroma at least 25 and at
                                // least 45/255 of max vote, keeping pale and washed-out pixels out
                                // of the hue count.
                                if (max > 55 && chroma >= 25 && chroma * 255 >= max * 45)
                                {
                                    // Standard HSV hue from the channel holding the maximum; for
                                    // red 200, green 100, blue 50 the chroma is 150 and hue is 60
                                    // × 50 / 150 = 20, which falls in the red band.
                                    double hue = max == red ? 60d * (green - blue) / chroma
                                        : max == green ? 120d + 60d * (blue - red) / chroma
                                        : 240d + 60d * (red - green) / chroma;
                                    // When red is the maximum and blue exceeds green the hue comes
                                    // out negative and is wrapped into 0..360.
                                    if (hue < 0) hue += 360;
                                    CardColour vote = hue < 22 || hue >= 346 ? CardColour.Red
                                        : hue < 84 ? CardColour.Yellow
                                        : hue < 170 ? CardColour.Green
                                        : hue < 264 ? CardColour.Blue
                                        : CardColour.Purple;
                                    votes[(int)vote]++;
                                }
                            }
                        }

                        int top1 = 0, top2 = 0, winner = 0, total = 0;
                        // Index 0 is skipped and winner stays 0 when nothing scores; a tie keeps
                        // the earlier index and records the equal count as top2, which then fails
                        // the 1.6 ratio.
                        for (int c = 1; c < votes.Length; c++)
                        {
                            total += votes[c];
                            if (votes[c] > top1)
                            {
                                top2 = top1;
                                top1 = votes[c];
                                winner = c;
                            }
                            else top2 = Math.Max(top2, votes[c]);
                        }
                        // A winner needs 30 votes and a 1.6× lead, so 100 against 60 passes but
                        // 100 against 70 is unknown; under 25 colour votes with 60 neutral pixels
                        // reads as Gray.
                        CardColour colour = top1 >= 30 && top1 >= top2 * 1.6 ? (CardColour)winner
                            : total < 25 && neutral >= 60 ? CardColour.Gray
                            : CardColour.Unknown;
                        if (colour == CardColour.Unknown)
                        {
                            result.UnknownCount++;
                        }
                        else
                        {
                            result.Sides[i] = Visibility.Face;
                            result.Colours[i] = colour;
                            result.FaceCount++;
                        }
                    }
                }
                finally
                {
                    cells.UnlockBits(data);
                }
                return result;
            }
        }

        /// <summary>
        /// A card is framed when at least three of its sides show a strong colour step between a point just
        /// inside and a point just outside the edge at five or more of seven samples.
        /// </summary>
        private static bool HasCardEdges(Bitmap screenshot, Rectangle card)
        {
            // Inset and outset scale with card width from 8 and 4 pixels at width 220, with floors
            // of 3 and 2; a 110-wide card uses 4 and 2.
            int inset = Math.Max(3, (int)Math.Round(card.Width * 8d / 220d));
            int outset = Math.Max(2, (int)Math.Round(card.Width * 4d / 220d));
            // Cards whose outside samples would fall off the screenshot are not framed, which also
            // keeps every GetPixel call below in range.
            if (card.Left < outset || card.Top < outset || card.Right + outset >= screenshot.Width || card.Bottom + outset >= screenshot.Height)
                return false;
            int edges = 0;
            for (int side = 0; side < 4; side++)
            {
                int steps = 0;
                // k from 2 to 8 places seven samples at 20% through 80% of the side's length.
                for (int k = 2; k <= 8; k++)
                {
                    int x = card.Left + card.Width * k / 10;
                    int y = card.Top + card.Height * k / 10;
                    Point inside, outside;
                    if (side == 0)
                    {
                        inside = new Point(card.Left + inset, y);
                        outside = new Point(card.Left - outset, y);
                    }
                    else if (side == 1)
                    {
                        // Right and Bottom are exclusive, hence the −1 on the right and bottom
                        // sides.
                        inside = new Point(card.Right - inset - 1, y);
                        outside = new Point(card.Right + outset - 1, y);
                    }
                    else if (side == 2)
                    {
                        inside = new Point(x, card.Top + inset);
                        outside = new Point(x, card.Top - outset);
                    }
                    else
                    {
                        inside = new Point(x, card.Bottom - inset - 1);
                        outside = new Point(x, card.Bottom + outset - 1);
                    }
                    Color a = screenshot.GetPixel(inside.X, inside.Y);
                    Color b = screenshot.GetPixel(outside.X, outside.Y);
                    // A step is a summed channel difference of at least 66, e.g. inside (240, 240,
                    // 230) against outside (40, 120, 60) gives 490 and counts.
                    if (Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) >= 66) steps++;
                }
                if (steps >= 5) edges++;
            }
            return edges >= 3;
        }
    }
}
