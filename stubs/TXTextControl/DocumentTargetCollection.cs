// Stand-in for TXTextControl.DocumentTargetCollection: the targets of a document, in text order.
using System.Collections;
using System.Linq;

namespace TXTextControl
{
	public class DocumentTargetCollection : IEnumerable
	{
		private readonly TxDocument _Doc;

		internal DocumentTargetCollection(TxDocument doc)
		{
			_Doc = doc;
		}

		public int Count => _Doc.Targets.Count;

		public IEnumerator GetEnumerator() => _Doc.Targets.OrderBy(t => t.Range.Start).ToList().GetEnumerator();
	}
}
