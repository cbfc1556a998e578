// Stand-in for TXTextControl.HeaderFooterCollection: the headers and footers of a section.
using System.Collections;
using System.Collections.Generic;

namespace TXTextControl
{
	public class HeaderFooterCollection : IEnumerable
	{
		internal readonly List<HeaderFooter> Items = new List<HeaderFooter>();

		public IEnumerator GetEnumerator() => Items.GetEnumerator();
	}
}
