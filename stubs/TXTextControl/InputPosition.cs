// Stand-in for TXTextControl.InputPosition: where the caret is, as a text position or a point in twips.
using System.Drawing;

namespace TXTextControl
{
	public class InputPosition
	{
		public InputPosition(int textPosition) : this(textPosition, TextFieldPosition.InField)
		{
		}

		public InputPosition(int textPosition, TextFieldPosition textFieldPosition)
		{
			TextPosition = textPosition;
			TextFieldPosition = textFieldPosition;
			Location = Point.Empty;
		}

		public InputPosition(Point location)
		{
			Location = location;
			TextPosition = -1;
		}

		internal InputPosition(int textPosition, Point location)
		{
			TextPosition = textPosition;
			Location = location;
		}

		/// <summary>Zero-based text position; -1 when the position was given as a location.</summary>
		public int TextPosition { get; }
		public Point Location { get; }
		public TextFieldPosition TextFieldPosition { get; }
	}
}
