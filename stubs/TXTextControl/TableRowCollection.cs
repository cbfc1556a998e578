// Stand-in for TXTextControl.TableRowCollection: the rows of a table; adds and removes rows at the input position.
using System.Collections.Generic;
using System.Linq;

namespace TXTextControl
{
	public class TableRowCollection
	{
		private readonly Table _Table;
		internal readonly List<TableRow> Items = new List<TableRow>();

		internal TableRowCollection(Table table)
		{
			_Table = table;
		}

		public int Count => Items.Count;

		/// <summary>The row with the one-based number <paramref name="row"/>.</summary>
		public TableRow GetItem(int row) => row >= 1 && row <= Items.Count ? Items[row - 1] : null;

		/// <summary>The row at the input position, or null.</summary>
		public TableRow GetItem() => Current();

		public bool CanRemove => Current() != null;

		/// <summary>Inserts <paramref name="count"/> empty rows before the row at the input position.</summary>
		public bool Add(TableAddPosition position, int count)
		{
			TableRow current = Current();
			if (current == null || count <= 0)
				return false;
			int columns = current.Cells.Count;
			int pos = current.Cells[0].Range.Start;
			int index = Items.IndexOf(current);
			TxDocument doc = _Table.Doc;
			doc.Insert(pos, string.Concat(Enumerable.Repeat(new string('\t', columns - 1) + "\n", count)), null, true);
			for (int r = 0; r < count; r++)
			{
				var row = new TableRow();
				for (int c = 0; c < columns; c++)
					row.Cells.Add(new TableCell(_Table, doc.Track(pos + r * columns + c, 0, true)));
				Items.Insert(index + r, row);
			}
			return true;
		}

		/// <summary>Removes the row at the input position with its text.</summary>
		public bool Remove()
		{
			TableRow current = Current();
			if (current == null)
				return false;
			TxDocument doc = _Table.Doc;
			int start = current.Cells[0].Range.Start;
			foreach (TableCell cell in current.Cells)
				doc.Untrack(cell.Range);
			Items.Remove(current);
			doc.Remove(start, current.End + 1 - start);
			if (Items.Count == 0)
				doc.Tables.Items.Remove(_Table);
			return true;
		}

		private TableRow Current()
		{
			int pos = _Table.Doc.SelStart;
			return Items.FirstOrDefault(r => r.Cells[0].Range.Start <= pos && pos <= r.End);
		}
	}
}
