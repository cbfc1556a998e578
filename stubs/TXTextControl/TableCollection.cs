// Stand-in for TXTextControl.TableCollection: the tables of a document, in text order.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TXTextControl
{
	public class TableCollection : IEnumerable
	{
		private readonly TxDocument _Doc;
		internal readonly List<Table> Items = new List<Table>();

		internal TableCollection(TxDocument doc)
		{
			_Doc = doc;
		}

		public bool GridLines { get; set; } = true;

		/// <summary>The table at the input position, or null.</summary>
		public Table GetItem()
		{
			int pos = _Doc.SelStart;
			return Items.FirstOrDefault(t => t.Start <= pos && pos <= t.End);
		}

		public Table GetItem(int id) => Items.FirstOrDefault(t => t.ID == id);

		public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
	}
}
