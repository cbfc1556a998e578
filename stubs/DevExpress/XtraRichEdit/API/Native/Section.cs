// Stand-in for DevExpress.XtraRichEdit.API.Native.Section: page size and margins of a document, in points.
namespace DevExpress.XtraRichEdit.API.Native
{
	public class Section
	{
		public SectionPage Page { get; } = new SectionPage();
		public SectionMargins Margins { get; } = new SectionMargins();
	}
}
