// Stand-in for DevExpress.Pdf.PdfPaperSize: standard page boxes.
namespace DevExpress.Pdf
{
	public static class PdfPaperSize
	{
		public static readonly PdfRectangle Letter = new PdfRectangle(0, 0, 612, 792);
	}
}
