namespace App;

using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Fonts;

internal static class LogoFactory
{
    internal static PictureBox CreateLogo(Rectangle Bounds)
    {
        PictureBox View = new() { Name = StringTable.CachedText2(), AccessibleName = StringTable.CachedText3(), Bounds = Bounds, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, TabStop = false };
        string Active = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.CachedText4(), StringTable.CachedText5(), StringTable.CachedText6());
        if (File.Exists(Active))
            using (Image Logo = Image.FromFile(Active))
                View.Image = new Bitmap(Logo);
        // The copied image lives exactly as long as the view.
        View.Disposed += delegate { View.Image?.Dispose(); };
        return View;
    }
}
