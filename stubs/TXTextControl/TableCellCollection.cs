// Stand-in for TXTextControl.TableCellCollection: the cells of a table, row by row.
using System.Collections;
using System.Linq;

namespace TXTextControl
{
	public class TableCellCollection : IEnumerable
	{
		private readonly Table _Table;

		internal TableCellCollection(Table table)
		{
			_Table = table;
		}

		/// <summary>The cell at the input position, or null.</summary>
		public TableCell GetItem()
		{
			int pos = _Table.Doc.SelStart;
			return _Table.Rows.Items.SelectMany(r => r.Cells).FirstOrDefault(c => c.Range.Start <= pos && pos <= c.Range.End);
		}

		/// <summary>The cell at the one-based <paramref name="row"/> and <paramref name="column"/>, or null.</summary>
		public TableCell GetItem(int row, int column)
		{
			TableRow tableRow = _Table.Rows.GetItem(row);
			return tableRow != null && column >= 1 && column <= tableRow.Cells.Count ? tableRow.Cells[column - 1] : null;
		}

		public IEnumerator GetEnumerator() => _Table.Rows.Items.SelectMany(r => r.Cells).ToList().GetEnumerator();
	}
}
