using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Automation;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Xunit;

// Tests that set LANVAVEL_GAME_FRAMES share this collection so they never run at the same time.
[Collection("LANVAVEL_GAME_FRAMES")]
public class GameWindowTests
{
    private static void WithFrames(Action body, params Bitmap[] frames)
    {
        string folder = Path.Combine(Path.GetTempPath(), "frames" + Guid.NewGuid().ToString("N"));
        string saved = Environment.GetEnvironmentVariable("LANVAVEL_GAME_FRAMES");
        Directory.CreateDirectory(folder);
        try
        {
            for (int i = 0; i < frames.Length; i++) frames[i].Save(Path.Combine(folder, i + ".png"));
            Environment.SetEnvironmentVariable("LANVAVEL_GAME_FRAMES", folder);
            body();
        }
        finally
        {
            Environment.SetEnvironmentVariable("LANVAVEL_GAME_FRAMES", saved);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void WaitForAbsenceTimesOutWhileShownAndEndsWhenGone()
    {
        Bitmap shown = new Bitmap(320, 240), blank = new Bitmap(320, 240);
        using (Graphics g = Graphics.FromImage(blank)) g.Clear(Color.Black);
        using (Graphics g = Graphics.FromImage(shown))
        {
            g.Clear(Color.Black);
            g.FillRectangle(Brushes.White, 150, 100, 30, 20);
            g.FillRectangle(Brushes.Orange, 160, 105, 10, 10);
        }
        Mat template = new Mat();
        using (Bitmap part = shown.Clone(new Rectangle(140, 90, 50, 40), shown.PixelFormat))
        using (Mat bgra = BitmapConverter.ToMat(part))
            Cv2.CvtColor(bgra, template, ColorConversionCodes.BGRA2BGR);
        Rect region = new Rect(100, 50, 200, 150);
        WithFrames(() =>
        {
            GameWindow window = GameWindow.Find();
            Assert.True(ImageMatcher.FindTemplate(new[] { template }, region, 0.9, false, out System.Drawing.Point at, window));
            Assert.Equal(new System.Drawing.Point(140, 90), at);
            Stopwatch watch = Stopwatch.StartNew();
            Assert.False(ImageMatcher.FindTemplate(new[] { template }, region, 0.9, false, out at, window, CancellationToken.None, 300, 50, true));
            Assert.True(watch.ElapsedMilliseconds >= 300);
            // Any input shows the next frame, where the template is gone.
            KeyboardInput.PressKey(Keys.Space, window, true);
            Assert.True(ImageMatcher.FindTemplate(new[] { template }, region, 0.9, false, out at, window, CancellationToken.None, 300, 50, true));
        }, shown, blank);
    }

    [Fact]
    public void FindFailsWithoutFrames()
    {
        WithFrames(() => Assert.Throws<InvalidOperationException>(() => GameWindow.Find()));
    }

    [Fact]
    public void MissingTemplateImageThrows()
    {
        Assert.Throws<FileNotFoundException>(() => JobResources.GetJobMat(new System.Drawing.Size(1920, 1080), "missing"));
    }
}
