/*
 * A quiet FlatButton that draws an embedded image instead of text; the image is loaded once from a
 * manifest resource in the constructor. It is scaled to fit with its aspect ratio kept and drawn
 * partly transparent, a little more opaque when Selected.
 */
using App;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Fonts;

namespace Layouts
{
    internal sealed class LogoButton : FlatButton
    {
        private readonly Bitmap _logo;
        internal LogoButton(string resourceName)
        {
            using (Stream stream = typeof(LogoButton).Assembly.GetManifestResourceStream(resourceName))
            {
                using (Bitmap bitmap = new Bitmap(stream))
                {
                    // Copies into a new Bitmap because a Bitmap built on a stream needs that
                    // stream to stay open, and the stream is closed here.
                    this._logo = new Bitmap(bitmap);
                }
            }
            Quiet = true;
        }
        protected override void DrawLabel(Graphics graphics, Color color)
        {
            // The smaller ratio wins, so the image fits a box inset 14 px from each side and 8 px
            // from top and bottom. At 132x38 with a 208x60 image, scale = min(0.5, 0.367), giving
            // 76x22.
            float scale = Math.Min((float)(Width - 28) / this._logo.Width, (float)(Height - 16) / this._logo.Height);
            int width = (int)(this._logo.Width * scale);
            int height = (int)(this._logo.Height * scale);
            using (ImageAttributes imageAttributes = new ImageAttributes())
            {
                ColorMatrix colorMatrix = new ColorMatrix
                {
                    Matrix33 = (Selected ? 96 : 78) / 100f
                };
                imageAttributes.SetColorMatrix(colorMatrix);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(this._logo, new Rectangle((Width - width) / 2, (Height - height) / 2, width, height), 0, 0, this._logo.Width, this._logo.Height, GraphicsUnit.Pixel, imageAttributes);
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this._logo.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
