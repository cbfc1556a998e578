// Stand-in for TXTextControl.Page: one page of the laid-out document.
using System.Drawing;

namespace TXTextControl
{
	public class Page
	{
		internal Page(Rectangle bounds)
		{
			Bounds = bounds;
		}

		/// <summary>The page's place in the document, in twips.</summary>
		public Rectangle Bounds { get; }
	}
}
