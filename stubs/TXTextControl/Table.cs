// Stand-in for TXTextControl.Table: a table of the document; its cells are spans of the text, a tab after each cell and a line break after each row.
namespace TXTextControl
{
	public class Table
	{
		internal readonly TxDocument Doc;

		internal Table(TxDocument doc, int id)
		{
			Doc = doc;
			ID = id;
			Rows = new TableRowCollection(this);
			Columns = new TableColumnCollection(this);
			Cells = new TableCellCollection(this);
		}

		public int ID { get; set; }
		public TableRowCollection Rows { get; }
		public TableColumnCollection Columns { get; }
		public TableCellCollection Cells { get; }

		internal int Start => Rows.Items.Count == 0 ? 0 : Rows.Items[0].Cells[0].Range.Start;
		internal int End => Rows.Items.Count == 0 ? 0 : Rows.Items[Rows.Items.Count - 1].End;
	}
}
