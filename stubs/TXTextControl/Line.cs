// Stand-in for TXTextControl.Line: one laid-out line of text.
using System.Drawing;

namespace TXTextControl
{
	public class Line
	{
		internal Line(Rectangle textBounds)
		{
			TextBounds = textBounds;
		}

		/// <summary>The line's text area, in twips.</summary>
		public Rectangle TextBounds { get; }
	}
}
