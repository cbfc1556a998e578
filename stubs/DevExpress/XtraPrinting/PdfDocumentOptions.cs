// Stand-in for DevExpress.XtraPrinting.PdfDocumentOptions: the document information of an exported PDF.
namespace DevExpress.XtraPrinting
{
	public class PdfDocumentOptions
	{
		public string Author { get; set; }
	}
}
