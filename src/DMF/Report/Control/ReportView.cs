using System;
using System.IO;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DMF.Report.Control
{
	/// <summary>
	/// Shows a report as pages and prints them to PDF.
	/// </summary>
	public abstract class ReportView : UserControl
	{
		public event EventHandler PagePrintedToPDF;

		/// <summary>The whole report as one PDF.</summary>
		protected abstract byte[] RenderPdf();

		public int VisiblePageCount
		{
			get
			{
				using (PdfDocument doc = PdfReader.Open(new MemoryStream(RenderPdf()), PdfDocumentOpenMode.Import))
				{
					return doc.PageCount;
				}
			}
		}

		/// <summary>
		/// Pages fromPage..toPage (0-based, clipped to the report); the sections of addInfo follow
		/// them, or with addInfo.CreateDocument go to addInfo.DocumentData.
		/// </summary>
		public byte[] PrintPagesToPDF(int fromPage, int toPage, ReportAddInfo addInfo)
		{
			using (PdfDocument source = PdfReader.Open(new MemoryStream(RenderPdf()), PdfDocumentOpenMode.Import))
			using (var result = new PdfDocument())
			{
				for (int i = Math.Max(0, fromPage); i <= Math.Min(toPage, source.PageCount - 1); i++)
				{
					result.AddPage(source.Pages[i]);
					if (PagePrintedToPDF != null)
					{
						PagePrintedToPDF(new PageView(i + 1), EventArgs.Empty);
					}
				}
				if (addInfo != null && addInfo.Sections != null && addInfo.Sections.Count > 0)
				{
					ReportDraw.PdfMakeAddSection(result, addInfo, System.Drawing.SizeF.Empty, null);
				}
				using (var ms = new MemoryStream())
				{
					result.Save(ms, false);
					return ms.ToArray();
				}
			}
		}

		public void PrintPagesToPDF(int fromPage, int toPage, ReportAddInfo addInfo, string fileName)
		{
			File.WriteAllBytes(fileName, PrintPagesToPDF(fromPage, toPage, addInfo));
		}
	}
}
