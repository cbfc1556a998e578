// Stand-in for DevExpress.Spreadsheet.Cell: one filled cell of a worksheet.
namespace DevExpress.Spreadsheet
{
	public class Cell
	{
		internal Cell(int row, int column, string text)
		{
			Row = row;
			Column = column;
			Value = new CellValue(text);
		}

		internal int Row { get; }
		internal int Column { get; }
		public CellValue Value { get; }
	}
}
