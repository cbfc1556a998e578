// Stand-in for DevExpress.XtraPrinting.PdfExportOptions: the PDF export settings the code sets (the plain renderer ignores them).
namespace DevExpress.XtraPrinting
{
	public class PdfExportOptions
	{
		public PdfACompatibility PdfACompatibility { get; set; }
		public PdfDocumentOptions DocumentOptions { get; } = new PdfDocumentOptions();
		public bool Compressed { get; set; } = true;
		public PdfJpegImageQuality ImageQuality { get; set; }
	}
}
