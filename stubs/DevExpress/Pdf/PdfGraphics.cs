// Stand-in for DevExpress.Pdf.PdfGraphics: records drawing in pixel units and puts it on a page through PDFsharp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;

namespace DevExpress.Pdf
{
	public class PdfGraphics : IDisposable
	{
		private readonly List<Action<XGraphics>> _Commands = new List<Action<XGraphics>>();

		public bool ConvertImagesToJpeg { get; set; } = true;

		public void RotateTransform(float degrees) => _Commands.Add(g => g.RotateTransform(degrees));

		public void TranslateTransform(float dx, float dy) => _Commands.Add(g => g.TranslateTransform(dx, dy));

		public void DrawImage(Image image, RectangleF bounds)
		{
			var data = new MemoryStream();
			image.Save(data, ConvertImagesToJpeg ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png);
			_Commands.Add(g =>
			{
				data.Position = 0;
				using (XImage xImage = XImage.FromStream(data))
					g.DrawImage(xImage, bounds.X, bounds.Y, bounds.Width, bounds.Height);
			});
		}

		public void DrawString(string text, Font font, SolidBrush brush, RectangleF layout)
		{
			// Only the font's size is used here, with the stub's single family; DevExpress draws
			// with the given font's family and style.
			_Commands.Add(g => DevExpress.PdfText.DrawText(g, text, font.SizeInPoints, new XSolidBrush(XColor.FromArgb(brush.Color.ToArgb())), new XRect(layout.X, layout.Y, layout.Width, layout.Height)));
		}

		/// <summary>
		/// Draws what was recorded onto <paramref name="page"/>; the coordinates are pixels at the given resolution.
		/// </summary>
		public void AddToPageForeground(PdfPage page, float dpiX, float dpiY)
		{
			using (XGraphics g = XGraphics.FromPdfPage(page.Inner, XGraphicsPdfPageOptions.Append))
			{
				g.ScaleTransform(72.0 / dpiX, 72.0 / dpiY);
				foreach (Action<XGraphics> command in _Commands)
					command(g);
			}
			_Commands.RemoveAll(c => true);
		}

		public void Dispose()
		{
			_Commands.Clear();
		}
	}
}
