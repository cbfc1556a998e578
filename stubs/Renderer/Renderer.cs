// Stands in for the report renderer that lays a document template out into PDF pages or page
// images. This one prints the template's text lines with the provider's values in place of the
// fields (table lines repeated per table row; a document without a layout gets a line a field), the
// signature images and the status stamp, as plain text pages through PDFsharp or System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace DMF.DocEngine
{
	public class Renderer : IDisposable
	{
		private const float PageWidth = 595f, PageHeight = 842f, Margin = 40f, FontSize = 9f, LineHeight = 12f, ImageHeight = 60f;

		private class Item
		{
			public string Text;
			public byte[] Image;
			public string Field;
		}

		private FormattedValuesProviderBase _Provider;
		private List<string> _TemplateLines = new List<string>();
		private readonly List<Item> _Items = new List<Item>();
		private int _Resolution = 96;

		public bool GoalIsPDF { get; set; }
		public bool ReadOnly { get; set; }
		public bool ForPrint { get; set; }
		public bool PrintSignsForNonImageFieldsDocs { get; set; }
		public bool DisposeBitmaps { get; set; } = true;
		public SkiaSharpFonts SkiaSharpFnt { get; set; }
		public byte[] PDFFile { get; private set; }
		public Bitmap[] RenderedBitmaps { get; private set; }
		/// <summary>Where the FAXIMILE field fell on the first page, in points from the top left.</summary>
		public PointF WinCoCFaximileLocation { get; private set; }

		public void LoadTemplate(FormattedValuesProviderBase provider, TextReader template, int resolution = 96)
		{
			_Provider = provider;
			_TemplateLines = RtfText.ToLines(template.ReadToEnd());
			var simple = provider as FormattedValuesProviderSimple;
			if (simple != null && _TemplateLines.TrueForAll(string.IsNullOrWhiteSpace))
			{
				_TemplateLines = FieldLines(simple.Document);
			}
			_Resolution = resolution > 0 ? resolution : 96;
		}

		/// <summary>A layout for a document that has none: a line for each filled field and for each table row, name and value.</summary>
		private static List<string> FieldLines(DMF.Document.Document document)
		{
			var lines = new List<string>();
			foreach (DMF.Document.MetaInfo.PropertyInfo p in document.Properties)
			{
				if (p.IsTable)
				{
					lines.Add(string.Join("  ", Array.ConvertAll(p.PropertyTable, c => c.Name + ": " + RtfText.FieldStart + c.Name + RtfText.FieldEnd)));
				}
				else if (!string.IsNullOrEmpty(document.GetStringValue(p)))
				{
					lines.Add(p.Name + ": " + RtfText.FieldStart + p.Name + RtfText.FieldEnd);
				}
			}
			return lines;
		}

		/// <summary>Fills the template lines with the current values.</summary>
		public void Render()
		{
			_Items.Clear();
			Bitmap stamp = _Provider.PrintStatusStamps ? _Provider.GetStatusStamp() : null;
			if (stamp != null)
			{
				_Items.Add(new Item { Image = ToPng(stamp) });
			}
			foreach (string line in _TemplateLines)
			{
				int tab = 0;
				foreach (string field in Fields(line))
				{
					tab = Math.Max(tab, _Provider.GetTableIndex(field));
				}
				int rows = tab == 0 ? 1 : _Provider.GetTableRowsCount(tab);
				for (int r = 0; r < rows; r++)
				{
					_Provider.SelectRow(tab, r);
					AddLine(line);
				}
			}
			_Provider.SelectRow(0, 0);
			bool hasImageFields = string.Join("", _TemplateLines).Contains(RtfText.FieldStart + "IMAGEFIELD");
			if (_Provider.SignerImages != null && _Provider.PrintSignImages && (!hasImageFields || PrintSignsForNonImageFieldsDocs))
			{
				foreach (ReportSignerItem s in _Provider.SignerImages)
				{
					_Items.Add(new Item { Text = (s.PosName + " " + s.SignerName).Trim(), Image = s.ImageData });
				}
			}
			if (_Provider.SignQRImageList != null)
			{
				foreach (Image qr in _Provider.SignQRImageList)
				{
					_Items.Add(new Item { Image = ToPng(qr) });
				}
			}
		}

		/// <summary>Lays the values out again after the given changes; the text layout has no partial update, so all is redone.</summary>
		public void Reflow(ChangedItemList changes)
		{
			Render();
		}

		private static IEnumerable<string> Fields(string line)
		{
			int start = 0;
			while ((start = line.IndexOf(RtfText.FieldStart, start)) >= 0)
			{
				int end = line.IndexOf(RtfText.FieldEnd, start);
				yield return line.Substring(start + 1, end - start - 1);
				start = end;
			}
		}

		private void AddLine(string line)
		{
			var text = new StringBuilder();
			string firstField = null;
			int pos = 0;
			while (pos < line.Length)
			{
				int start = line.IndexOf(RtfText.FieldStart, pos);
				if (start < 0)
				{
					text.Append(line, pos, line.Length - pos);
					break;
				}
				text.Append(line, pos, start - pos);
				int end = line.IndexOf(RtfText.FieldEnd, start);
				string name = line.Substring(start + 1, end - start - 1);
				firstField = firstField ?? name;
				Style style = null;
				object value;
				_Provider.TryGetPrintValue(name, out value, ref style);
				byte[] image = value as byte[];
				if (image != null)
				{
					_Items.Add(new Item { Image = image, Field = name });
				}
				else
				{
					text.Append(value as string ?? Convert.ToString(value));
				}
				pos = end + 1;
			}
			foreach (string part in text.ToString().Replace('\t', ' ').Split('\n'))
			{
				foreach (string wrapped in Wrap(part))
				{
					_Items.Add(new Item { Text = wrapped, Field = firstField });
					firstField = null;
				}
			}
		}

		private static IEnumerable<string> Wrap(string text)
		{
			int max = (int)((PageWidth - 2 * Margin) / (FontSize * 0.5f));
			while (text.Length > max)
			{
				int cut = text.LastIndexOf(' ', max);
				cut = cut <= 0 ? max : cut;
				yield return text.Substring(0, cut);
				text = text.Substring(cut).TrimStart();
			}
			yield return text;
		}

		/// <summary>Draws the pages from firstPage on: PDFFile when GoalIsPDF, else RenderedBitmaps.</summary>
		public void Draw(int firstPage, ChangedItemList changes = null)
		{
			var pages = new List<List<Item>>();
			var page = new List<Item>();
			float y = Margin;
			foreach (Item item in _Items)
			{
				float h = (item.Text != null ? LineHeight : 0) + (item.Image != null ? ImageHeight : 0);
				if (y + h > PageHeight - Margin && page.Count > 0)
				{
					pages.Add(page);
					page = new List<Item>();
					y = Margin;
				}
				page.Add(item);
				y += h;
			}
			pages.Add(page);
			pages.RemoveRange(0, Math.Min(Math.Max(0, firstPage), pages.Count - 1));
			if (GoalIsPDF)
			{
				PDFFile = DrawPdf(pages);
			}
			else
			{
				RenderedBitmaps = pages.ConvertAll(DrawBitmap).ToArray();
			}
		}

		private byte[] DrawPdf(List<List<Item>> pages)
		{
			PdfFonts.Init();
			using (var pdf = new PdfDocument())
			{
				var font = new XFont(PdfFonts.Family, FontSize);
				for (int p = 0; p < pages.Count; p++)
				{
					PdfPage pdfPage = pdf.AddPage();
					pdfPage.Width = XUnit.FromPoint(PageWidth);
					pdfPage.Height = XUnit.FromPoint(PageHeight);
					using (XGraphics g = XGraphics.FromPdfPage(pdfPage))
					{
						float y = Margin;
						foreach (Item item in pages[p])
						{
							if (p == 0 && item.Field == "FAXIMILE")
							{
								WinCoCFaximileLocation = new PointF(Margin, y);
							}
							if (item.Text != null)
							{
								g.DrawString(item.Text, font, XBrushes.Black, new XPoint(Margin, y + FontSize));
								y += LineHeight;
							}
							if (item.Image != null)
							{
								using (var ms = new MemoryStream(ToPng(item.Image)))
								using (XImage img = XImage.FromStream(ms))
								{
									double w = ImageHeight * img.PixelWidth / Math.Max(1, img.PixelHeight);
									g.DrawImage(img, Margin, y, w, ImageHeight);
								}
								y += ImageHeight;
							}
						}
					}
				}
				using (var ms = new MemoryStream())
				{
					pdf.Save(ms, false);
					return ms.ToArray();
				}
			}
		}

		private Bitmap DrawBitmap(List<Item> page)
		{
			float scale = _Resolution / 72f;
			var bmp = new Bitmap((int)(PageWidth * scale), (int)(PageHeight * scale));
			bmp.SetResolution(_Resolution, _Resolution);
			using (Graphics g = Graphics.FromImage(bmp))
			using (var font = new Font(FontFamily.GenericSansSerif, FontSize, GraphicsUnit.Point))
			{
				g.Clear(Color.White);
				g.PageUnit = GraphicsUnit.Point;
				float y = Margin;
				foreach (Item item in page)
				{
					if (item.Text != null)
					{
						g.DrawString(item.Text, font, Brushes.Black, Margin, y);
						y += LineHeight;
					}
					if (item.Image != null)
					{
						using (var ms = new MemoryStream(item.Image))
						using (Image img = Image.FromStream(ms))
						{
							g.DrawImage(img, Margin, y, ImageHeight * img.Width / Math.Max(1, img.Height), ImageHeight);
						}
						y += ImageHeight;
					}
				}
			}
			return bmp;
		}

		private static byte[] ToPng(Image image)
		{
			using (var ms = new MemoryStream())
			{
				image.Save(ms, ImageFormat.Png);
				return ms.ToArray();
			}
		}

		private static byte[] ToPng(byte[] data)
		{
			using (var src = new MemoryStream(data))
			using (Image img = Image.FromStream(src))
			{
				return ToPng(img);
			}
		}

		public void Dispose()
		{
			if (DisposeBitmaps && RenderedBitmaps != null)
			{
				foreach (Bitmap b in RenderedBitmaps)
				{
					b.Dispose();
				}
				RenderedBitmaps = null;
			}
		}
	}
}
