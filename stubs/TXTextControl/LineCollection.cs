// Stand-in for TXTextControl.LineCollection: the laid-out lines of the document.
using System.Drawing;

namespace TXTextControl
{
	public class LineCollection
	{
		private readonly TxDocument _Doc;

		internal LineCollection(TxDocument doc)
		{
			_Doc = doc;
		}

		/// <summary>The line that holds the zero-based <paramref name="textPosition"/>.</summary>
		public Line GetItem(int textPosition)
		{
			Point at = _Doc.Location(textPosition);
			return new Line(new Rectangle(TxDocument.PageMargin, at.Y, TxDocument.PageWidth - 2 * TxDocument.PageMargin, TxDocument.LineHeight));
		}
	}
}
