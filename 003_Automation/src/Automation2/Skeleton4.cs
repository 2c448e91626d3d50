// SKELETON (issue 4) - replace with real files.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
namespace Automation2
{
    internal static class ImageMatcher
    {
        internal static Bitmap B(GameWindow window, Rectangle region) => throw new NotImplementedException();
        internal static bool A(OpenCvSharp.Mat[] templates, OpenCvSharp.Rect region, double threshold, bool flag, out Point location, GameWindow window) => throw new NotImplementedException();
        internal static bool A(OpenCvSharp.Mat[] templates, OpenCvSharp.Rect region, double threshold, bool flag, out Point location, GameWindow window, CancellationToken cancellation, int timeout, int interval, bool waitForAbsence) => throw new NotImplementedException();
    }
    internal static class KeyboardInput { internal static void B(Keys key, GameWindow window, bool flag) => throw new NotImplementedException(); }
    internal static class MouseController
    {
        internal static void PostLeftClick(GameWindow window, int x, int y) => throw new NotImplementedException();
        internal static void MoveSmoothly(int steps, Point point, GameWindow window, int delay) => throw new NotImplementedException();
    }
    internal static class JobResources
    {
        internal static OpenCvSharp.Rect GetCvRect(GameWindow window, string name) => throw new NotImplementedException();
        internal static Size GetSize(GameWindow window, string name) => throw new NotImplementedException();
        internal static OpenCvSharp.Mat GetJobMat(Size resolution, string name) => throw new NotImplementedException();
        internal static JArray GetJobArray(string file, string key) => throw new NotImplementedException();
    }
    internal static class ScreenHelper
    {
        internal static Bitmap LoadImage(string name) => throw new NotImplementedException();
        internal static Bitmap ScaleRegion(Bitmap bitmap, Rectangle region, Size size) => throw new NotImplementedException();
        internal static bool ContainsTemplate(Bitmap bitmap, Bitmap template, Rectangle area, double threshold) => throw new NotImplementedException();
    }
    internal static class PixelReader { internal static byte[] ReadRgb(Bitmap bitmap) => throw new NotImplementedException(); }
}
