// Stand-in for DevExpress.Spreadsheet.Worksheet: the filled cells of one sheet, read through NPOI.
using System.Collections.Generic;
using NPOI.SS.UserModel;

namespace DevExpress.Spreadsheet
{
	public class Worksheet
	{
		private readonly List<Cell> _Cells = new List<Cell>();

		internal Worksheet(ISheet sheet)
		{
			var formatter = new DataFormatter();
			foreach (IRow row in sheet)
				foreach (ICell cell in row)
					if (cell.CellType != CellType.Blank)
						_Cells.Add(new Cell(cell.RowIndex, cell.ColumnIndex, formatter.FormatCellValue(cell)));
		}

		public IEnumerable<Cell> GetExistingCells() => _Cells;
	}
}
