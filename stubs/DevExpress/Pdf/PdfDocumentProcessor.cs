// Stand-in for DevExpress.Pdf.PdfDocumentProcessor: loads, edits and saves a PDF through PDFsharp.
using System;
using System.IO;
using PdfSharp.Pdf.IO;

namespace DevExpress.Pdf
{
	public class PdfDocumentProcessor : IDisposable
	{
		private PdfSharp.Pdf.PdfDocument _Pdf;

		public PdfDocument Document { get; private set; }

		public void CreateEmptyDocument()
		{
			Attach(new PdfSharp.Pdf.PdfDocument());
		}

		public void LoadDocument(Stream stream)
		{
			stream.Position = 0;
			Attach(PdfReader.Open(stream, PdfDocumentOpenMode.Modify));
		}

		public void SaveDocument(Stream stream)
		{
			_Pdf.Save(stream, false);
		}

		/// <summary>
		/// Adds the pages of the PDF file <paramref name="fileName"/> at the end.
		/// </summary>
		public void AppendDocument(string fileName)
		{
			using (PdfSharp.Pdf.PdfDocument source = PdfReader.Open(fileName, PdfDocumentOpenMode.Import))
			{
				foreach (PdfSharp.Pdf.PdfPage page in source.Pages)
					Document.Pages.Add(new PdfPage(_Pdf.AddPage(page)));
			}
		}

		public PdfPage AddNewPage(PdfRectangle mediaBox)
		{
			PdfSharp.Pdf.PdfPage page = _Pdf.AddPage();
			page.MediaBox = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(mediaBox.Left, mediaBox.Bottom), new PdfSharp.Drawing.XPoint(mediaBox.Right, mediaBox.Top));
			var result = new PdfPage(page);
			Document.Pages.Add(result);
			return result;
		}

		public PdfPage RenderNewPage(PdfRectangle pageSize, PdfGraphics graphics)
		{
			PdfPage page = AddNewPage(pageSize);
			graphics.AddToPageForeground(page, 72, 72);
			return page;
		}

		public PdfGraphics CreateGraphics() => new PdfGraphics();

		/// <summary>
		/// Removes the page at the zero-based <paramref name="index"/>.
		/// </summary>
		public void DeletePage(int index)
		{
			// DevExpress takes a one-based page number here, so its DeletePage(1) removes the
			// first page, while this stub removes at a zero-based index.
			_Pdf.Pages.RemoveAt(index);
			Document.Pages.RemoveAt(index);
		}

		private void Attach(PdfSharp.Pdf.PdfDocument pdf)
		{
			_Pdf?.Dispose();
			_Pdf = pdf;
			Document = new PdfDocument();
			foreach (PdfSharp.Pdf.PdfPage page in pdf.Pages)
				Document.Pages.Add(new PdfPage(page));
		}

		public void Dispose()
		{
			_Pdf?.Dispose();
			_Pdf = null;
		}
	}
}
