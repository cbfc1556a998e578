// Stand-in for the DevExpress.XtraPrinting enumerations of the PDF export settings.
namespace DevExpress.XtraPrinting
{
	public enum PdfACompatibility { None, PdfA2b }

	public enum PdfJpegImageQuality { Highest }
}
