/*
 * Holds a guide's text and optional image, lays them out in a width clamped to the owner size, and
 * draws them. Measure must run before Draw, because Draw uses the bounds Measure stores. The
 * instance owns the image: replacing the content or disposing releases it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using LanvaVel.Contracts;

namespace App
{
	internal sealed class MessageButton:FlatButton
	{
	}

	internal sealed class GuideContent:IDisposable
	{
		private string _text="";
		private Image _image;
		private Rectangle _textBounds,_imageBounds;
		internal void SetContent(string text,Image image)
		{
			// The previous image is disposed before the new one is stored, so an image handed in
			// earlier must not be used again by the caller.
			if(_image!=null)_image.Dispose();
			_image=image;
			_text=text;
		}
		internal Size Measure(Font font,Size owner)
		{
			// Width is the owner width less 40, kept within 280–560. An owner width of 1000 gives
			// 560, 300 gives 280, and 500 gives 460.
			int width=Math.Min(560,Math.Max(280,owner.Width-40));
			Size text=TextRenderer.MeasureText(_text,font,new Size(width-28,int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak);
			_textBounds=new Rectangle(14,12,width-28,text.Height);
			_imageBounds=Rectangle.Empty;
			int height=text.Height+24;
			if(_image!=null)
			{
				// The image is fitted to the text width and to the height left below the text,
				// keeping its aspect ratio. That leftover height is floored at 1 so the scale
				// stays positive. For an 800×600 image, width 560, owner height 500 and height
				// 100: 532/800=0.665 and 348/600=0.58, so it draws at 464×348.
				double scale=Math.Min((width-28D)/_image.Width,Math.Max(1,owner.Height-height-52D)/_image.Height);
				Size size=new Size(Math.Max(1,(int)Math.Round(_image.Width*scale)),Math.Max(1,(int)Math.Round(_image.Height*scale)));
				_imageBounds=new Rectangle((width-size.Width)/2,_textBounds.Bottom+12,size.Width,size.Height);
				height=_imageBounds.Bottom+12;
			}
			return new Size(width,height);
		}
		internal void Draw(Graphics graphics,Font font,Color color)
		{
			TextRenderer.DrawText(graphics,_text,font,_textBounds,color,TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak);
			// Before any Measure call the image bounds are empty, so only the text is drawn.
			if(_image!=null&&!_imageBounds.IsEmpty)
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
			    graphics.DrawImage(_image,_imageBounds);
            }
		}
		public void Dispose()
		{
			if(_image!=null)_image.Dispose();
			_image=null;
		}
    }
}
