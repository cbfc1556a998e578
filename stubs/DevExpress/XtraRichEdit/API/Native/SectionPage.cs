// Stand-in for DevExpress.XtraRichEdit.API.Native.SectionPage: the paper of a section, sized in points.
using DevExpress.Drawing.Printing;

namespace DevExpress.XtraRichEdit.API.Native
{
	public class SectionPage
	{
		public DXPaperKind PaperKind { get; set; }
		public float Width => PaperKind == DXPaperKind.A4 ? (float)PdfText.A4Width : 612f;
		public float Height => PaperKind == DXPaperKind.A4 ? (float)PdfText.A4Height : 792f;
	}
}
