/*
 * Turns a bitmap into tightly packed RGB bytes, three per pixel, row after row. Each row is locked
 * as 24 bpp and copied out with its stride padding, then its B, G, R bytes are written in reverse
 * order.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Automation
{
    internal static class PixelReader
    {
        /// <summary>
        /// The bitmap's pixels as R, G, B bytes, row by row, without row padding.
        /// </summary>
        internal static byte[] ReadRgb(Bitmap bitmap)
        {
            int width = bitmap.Width, height = bitmap.Height;
            // A 10x2 bitmap gives 60 bytes.
            byte[] rgb = new byte[width * height * 3];
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                byte[] row = new byte[data.Stride];
                for (int y = 0; y < height; y++)
                {
                    // The whole stride is copied, padding included, and only the first width * 3
                    // bytes are used.
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                    // Memory order is B, G, R.
                    for (int x = 0; x < width; x++)
                    {
                        // Pixel x = 2, y = 1 in a 10-wide bitmap lands at (10 + 2) * 3 = 36.
                        int offset = (y * width + x) * 3;
                        rgb[offset] = row[x * 3 + 2];
                        rgb[offset + 1] = row[x * 3 + 1];
                        rgb[offset + 2] = row[x * 3];
                    }
                }
            }
            finally { bitmap.UnlockBits(data); }
            return rgb;
        }
    }
}
