// Stand-in for DevExpress.Spreadsheet.CellValue: the value of a worksheet cell as text.
namespace DevExpress.Spreadsheet
{
	public class CellValue
	{
		internal CellValue(string text)
		{
			Text = text ?? string.Empty;
		}

		internal string Text { get; }
		public bool IsEmpty => Text.Length == 0;
	}
}
