// Stand-in for DevExpress.Pdf.PdfPage: one page of a PdfDocumentProcessor's document, kept as a PDFsharp page.
namespace DevExpress.Pdf
{
	public class PdfPage
	{
		internal PdfPage(PdfSharp.Pdf.PdfPage page)
		{
			Inner = page;
		}

		internal PdfSharp.Pdf.PdfPage Inner { get; }

		public PdfRectangle MediaBox => ToRectangle(Inner.MediaBox);
		public PdfRectangle CropBox => Inner.HasCropBox ? ToRectangle(Inner.CropBox) : MediaBox;
		public int Rotate => ((Inner.Rotate % 360) + 360) % 360;

		private static PdfRectangle ToRectangle(PdfSharp.Pdf.PdfRectangle r) => new PdfRectangle(r.X1, r.Y1, r.X2, r.Y2);
	}
}
