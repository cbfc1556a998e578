// Stand-in for TXTextControl.SectionCollection: the sections of a document.
using System.Collections;
using System.Collections.Generic;

namespace TXTextControl
{
	public class SectionCollection : IEnumerable
	{
		private readonly List<Section> _Items = new List<Section> { new Section() };

		public IEnumerator GetEnumerator() => _Items.GetEnumerator();
	}
}
