// Stand-in for TXTextControl.SectionFormat: the page format of a section.
namespace TXTextControl
{
	public class SectionFormat
	{
		public PageMargins PageMargins { get; } = new PageMargins();
	}
}
