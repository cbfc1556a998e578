// Part of the DevExpress stand-in: lays plain text and pictures out on PDF pages through PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;

namespace DevExpress
{
	internal static class PdfText
	{
		public const double A4Width = 595.3, A4Height = 841.9;
		private const double Margin = 56.7, FontSize = 10;

		/// <summary>
		/// Writes <paramref name="text"/> (lines broken at the page width, new pages as needed), then each picture scaled by its factor, to a new PDF.
		/// </summary>
		public static void WriteDocument(Stream output, string text, IEnumerable<(byte[] Data, double Scale)> images, double pageWidth = A4Width, double pageHeight = A4Height, double margin = Margin)
		{
			using (var pdf = new PdfSharp.Pdf.PdfDocument())
			{
				XGraphics g = null;
				double y = 0;
				void NewPage()
				{
					g?.Dispose();
					PdfSharp.Pdf.PdfPage page = pdf.AddPage();
					page.Width = XUnit.FromPoint(pageWidth);
					page.Height = XUnit.FromPoint(pageHeight);
					g = XGraphics.FromPdfPage(page);
					y = margin;
				}
				NewPage();
				if (!string.IsNullOrEmpty(text))
				{
					// Every line is set in one family at 10 points, so the document's own fonts
					// and formatting are lost, unlike the DevExpress export, which keeps them.
					XFont font = CreateFont(FontSize);
					double lineHeight = font.GetHeight();
					foreach (string line in Wrap(g, font, text, pageWidth - 2 * margin))
					{
						if (y + lineHeight > pageHeight - margin)
							NewPage();
						g.DrawString(line, font, XBrushes.Black, margin, y, XStringFormats.TopLeft);
						y += lineHeight;
					}
				}
				foreach (var (data, scale) in images)
				{
					using (XImage image = XImage.FromStream(new MemoryStream(data)))
					{
						double w = image.PointWidth * scale, h = image.PointHeight * scale;
						if (y + h > pageHeight - margin && y > margin)
							NewPage();
						g.DrawImage(image, margin, y, w, h);
						y += h;
					}
				}
				g.Dispose();
				pdf.Save(output, false);
			}
		}

		public static void DrawText(XGraphics g, string text, double size, XBrush brush, XRect layout)
		{
			new XTextFormatter(g).DrawString(text, CreateFont(size), brush, layout, XStringFormats.TopLeft);
		}

		private static IEnumerable<string> Wrap(XGraphics g, XFont font, string text, double width)
		{
			foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
			{
				string line = string.Empty;
				foreach (string word in paragraph.Split(' '))
				{
					string candidate = line.Length == 0 ? word : line + " " + word;
					if (line.Length > 0 && g.MeasureString(candidate, font).Width > width)
					{
						yield return line;
						line = word;
					}
					else
						line = candidate;
				}
				yield return line;
			}
		}

		private static XFont CreateFont(double size)
		{
			DMF.DocEngine.PdfFonts.Init();
			return new XFont(DMF.DocEngine.PdfFonts.Family, size);
		}
	}
}
