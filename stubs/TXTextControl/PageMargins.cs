// Stand-in for TXTextControl.PageMargins: page margins in twips.
namespace TXTextControl
{
	public class PageMargins
	{
		public double Left { get; set; } = TxDocument.PageMargin;
		public double Top { get; set; } = TxDocument.PageMargin;
		public double Right { get; set; } = TxDocument.PageMargin;
		public double Bottom { get; set; } = TxDocument.PageMargin;
	}
}
