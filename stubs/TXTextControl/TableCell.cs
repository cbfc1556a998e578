// Stand-in for TXTextControl.TableCell: one cell of a table, a span of the document text.
namespace TXTextControl
{
	public class TableCell
	{
		private readonly Table _Table;
		internal readonly TxRange Range;

		internal TableCell(Table table, TxRange range)
		{
			_Table = table;
			Range = range;
		}

		public int Row => _Table.Rows.Items.FindIndex(r => r.Cells.Contains(this)) + 1;
		public int Column => Row == 0 ? 0 : _Table.Rows.Items[Row - 1].Cells.IndexOf(this) + 1;

		/// <summary>One-based position of the first character.</summary>
		public int Start => Range.Start + 1;
		public int Length => Range.Length;

		public string Text
		{
			get => _Table.Doc.GetText(Range);
			set => _Table.Doc.Replace(Range, value ?? string.Empty);
		}

		public TableCellFormat CellFormat { get; set; } = new TableCellFormat();

		/// <summary>Selects the cell's text.</summary>
		public void Select() => _Table.Doc.Select(Range.Start, Range.Length);
	}
}
