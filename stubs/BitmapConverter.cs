// Stand-in for OpenCvSharp4.Extensions, which is not served: copies pixels between Bitmap and Mat.
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions
{
    internal static class BitmapConverter
    {
        /// <summary>A 24bpp bitmap gives a BGR Mat; any other format is read as 32bpp and gives BGRA.</summary>
        internal static Mat ToMat(Bitmap bitmap)
        {
            PixelFormat format = bitmap.PixelFormat == PixelFormat.Format24bppRgb ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb;
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, format);
            try
            {
                MatType type = format == PixelFormat.Format24bppRgb ? MatType.CV_8UC3 : MatType.CV_8UC4;
                using (Mat view = Mat.FromPixelData(bitmap.Height, bitmap.Width, type, data.Scan0, data.Stride))
                    return view.Clone();
            }
            finally { bitmap.UnlockBits(data); }
        }

        /// <summary>A BGR Mat gives a 24bpp bitmap, a BGRA Mat a 32bpp one.</summary>
        internal static Bitmap ToBitmap(Mat mat)
        {
            bool alpha = mat.Channels() == 4;
            Bitmap bitmap = new Bitmap(mat.Width, mat.Height, alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
            {
                using (Mat view = Mat.FromPixelData(mat.Height, mat.Width, alpha ? MatType.CV_8UC4 : MatType.CV_8UC3, data.Scan0, data.Stride))
                    mat.CopyTo(view);
            }
            finally { bitmap.UnlockBits(data); }
            return bitmap;
        }
    }
}
