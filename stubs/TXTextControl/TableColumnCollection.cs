// Stand-in for TXTextControl.TableColumnCollection: the columns of a table.
using System.Linq;

namespace TXTextControl
{
	public class TableColumnCollection
	{
		private readonly Table _Table;

		internal TableColumnCollection(Table table)
		{
			_Table = table;
		}

		public int Count => _Table.Rows.Items.Count == 0 ? 0 : _Table.Rows.Items.Max(r => r.Cells.Count);
	}
}
