// Stand-in for DevExpress.Pdf.PdfDocument: the page list of a PdfDocumentProcessor.
using System.Collections.Generic;

namespace DevExpress.Pdf
{
	public class PdfDocument
	{
		public IList<PdfPage> Pages { get; } = new List<PdfPage>();
	}
}
