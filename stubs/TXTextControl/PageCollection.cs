// Stand-in for TXTextControl.PageCollection: the pages of the laid-out document, numbered from one.
using System.Collections;
using System.Collections.Generic;

namespace TXTextControl
{
	public class PageCollection : IEnumerable
	{
		private readonly List<Page> _Items = new List<Page>();

		internal PageCollection(int count)
		{
			for (int i = 0; i < count; i++)
				_Items.Add(new Page(new System.Drawing.Rectangle(0, i * TxDocument.PageHeight, TxDocument.PageWidth, TxDocument.PageHeight)));
		}

		public Page this[int number] => _Items[number - 1];

		public IEnumerator GetEnumerator() => _Items.GetEnumerator();
	}
}
