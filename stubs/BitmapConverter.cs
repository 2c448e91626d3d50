// SKELETON (issue 4) - replace.
namespace OpenCvSharp.Extensions
{
    internal static class BitmapConverter
    {
        internal static Mat ToMat(System.Drawing.Bitmap bitmap) => throw new System.NotImplementedException();
        internal static System.Drawing.Bitmap ToBitmap(Mat mat) => throw new System.NotImplementedException();
    }
}
