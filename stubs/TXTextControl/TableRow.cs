// Stand-in for TXTextControl.TableRow: one row of a table.
using System.Collections.Generic;

namespace TXTextControl
{
	public class TableRow
	{
		internal readonly List<TableCell> Cells = new List<TableCell>();

		public bool AllowPageBreak { get; set; } = true;

		/// <summary>Zero-based position of the row's line break.</summary>
		internal int End => Cells[Cells.Count - 1].Range.End;

		internal TableRow CopyTo(Table table, int offset)
		{
			var row = new TableRow { AllowPageBreak = AllowPageBreak };
			foreach (TableCell cell in Cells)
				row.Cells.Add(new TableCell(table, table.Doc.Track(offset + cell.Range.Start, cell.Range.Length, true)) { CellFormat = cell.CellFormat.Clone() });
			return row;
		}
	}
}
