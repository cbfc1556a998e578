// Stand-in for DevExpress.XtraRichEdit.API.Native.SectionMargins: the page margins of a section, in points.
namespace DevExpress.XtraRichEdit.API.Native
{
	public class SectionMargins
	{
		public float Top { get; set; } = 56.7f;
		public float Left { get; set; } = 56.7f;
		public float Bottom { get; set; } = 56.7f;
		public float Right { get; set; } = 56.7f;
	}
}
