using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using DMF.DocEngine;
using DMF.Report.Control;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DMF.Report
{
	/// <summary>
	/// Draws the sections added to a print (receipts): each section starts a page with its name,
	/// then one "label value" line per entry.
	/// </summary>
	public static class ReportDraw
	{
		private const double FontSize = 9, LineHeight = 12;

		/// <summary>Tells whether a form code is a tax invoice form printed with its receipts.</summary>
		public static Func<string, bool> NaklFunctionCheck { get; set; }
		public static Func<string, bool> IsZvitMOFunctionCheck { get; set; }

		/// <summary>
		/// Appends the sections to document; with info.CreateDocument, or no document, they become
		/// a PDF of their own in info.DocumentData.
		/// </summary>
		public static void PdfMakeAddSection(PdfDocument document, ReportAddInfo info, SizeF pageSize, ReportMargin margin)
		{
			if (!info.CreateDocument && document != null)
			{
				AddSections(document, info, pageSize, margin);
				return;
			}
			using (var target = new PdfDocument())
			using (var ms = new MemoryStream())
			{
				AddSections(target, info, pageSize, margin);
				target.Save(ms, false);
				info.DocumentData = ms.ToArray();
			}
		}

		/// <summary>Returns the PDF in pdf with the sections of info appended. pageSize is in hundredths of an inch.</summary>
		public static byte[] ExtendDocumentWithSection(Stream pdf, ReportAddInfo info, SizeF pageSize, ReportMargin margin)
		{
			using (PdfDocument doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Modify))
			{
				AddSections(doc, info, pageSize, margin);
				using (var ms = new MemoryStream())
				{
					doc.Save(ms, false);
					return ms.ToArray();
				}
			}
		}

		private static void AddSections(PdfDocument doc, ReportAddInfo info, SizeF pageSize, ReportMargin margin)
		{
			if (info.Sections == null)
			{
				return;
			}
			PdfFonts.Init();
			double width = pageSize.IsEmpty ? 595 : pageSize.Width * 0.72, height = pageSize.IsEmpty ? 842 : pageSize.Height * 0.72;
			double left = (margin == null ? 0.5 : margin.Left) * 72, top = (margin == null ? 0.5 : margin.Top) * 72;
			double bottom = height - (margin == null ? 0.5 : margin.Bottom) * 72;
			var font = new XFont(PdfFonts.Family, FontSize);
			var bold = new XFont(PdfFonts.Family, FontSize + 2, XFontStyleEx.Bold);
			foreach (ReportAddSection section in info.Sections)
			{
				var lines = new List<string>();
				for (int i = 0; i < section.Labels.Count; i++)
				{
					string field = i < section.Fields.Count ? section.Fields[i] : null;
					string[] parts = (field ?? string.Empty).Replace("\r\n", "\n").Split('\n');
					lines.Add(section.Labels[i] + " " + parts[0]);
					for (int p = 1; p < parts.Length; p++)
					{
						lines.Add("    " + parts[p]);
					}
				}
				XGraphics g = null;
				double y = bottom;
				bool first = true;
				foreach (string line in lines)
				{
					if (y + LineHeight > bottom)
					{
						g?.Dispose();
						PdfPage page = doc.AddPage();
						page.Width = XUnit.FromPoint(width);
						page.Height = XUnit.FromPoint(height);
						g = XGraphics.FromPdfPage(page);
						y = top;
						if (first && !string.IsNullOrEmpty(section.Name))
						{
							g.DrawString(section.Name, bold, XBrushes.Black, new XPoint(left, y + FontSize + 2));
							y += LineHeight * 2;
						}
						first = false;
					}
					g.DrawString(line, font, XBrushes.Black, new XPoint(left, y + FontSize));
					y += LineHeight;
				}
				g?.Dispose();
			}
		}
	}
}
