// Stand-in for TXTextControl.Section: a section of the document (the plain model has one) with its page format and headers.
namespace TXTextControl
{
	public class Section
	{
		/// <summary>One-based position of the section's first character.</summary>
		public int Start => 1;
		public SectionFormat Format { get; } = new SectionFormat();
		public HeaderFooterCollection HeadersAndFooters { get; } = new HeaderFooterCollection();
	}
}
