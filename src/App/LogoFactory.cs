/*
 * Builds a zoomed, transparent picture box for a logo loaded from a file under the application's
 * base directory.
 */
namespace App;

using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Fonts;

internal static class LogoFactory
{
    internal static PictureBox CreateLogo(Rectangle bounds)
    {
        PictureBox view = new() { Name = StringTable.CachedText2(), AccessibleName = StringTable.CachedText3(), Bounds = bounds, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, TabStop = false };
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.CachedText4(), StringTable.CachedText5(), StringTable.CachedText6());
        // A missing file leaves the view without an image; otherwise the bitmap copy lets the file
        // be released once the loaded image is disposed.
        if (File.Exists(path))
            using (Image logo = Image.FromFile(path))
                view.Image = new Bitmap(logo);
        // The copied image lives exactly as long as the view.
        view.Disposed += delegate { view.Image?.Dispose(); };
        return view;
    }
}
