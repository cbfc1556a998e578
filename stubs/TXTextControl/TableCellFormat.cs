// Stand-in for TXTextControl.TableCellFormat: colours, borders and text distances of a table cell.
using System.Drawing;

namespace TXTextControl
{
	public class TableCellFormat
	{
		public Color BackColor { get; set; } = Color.Empty;
		public Color LeftBorderColor { get; set; }
		public Color RightBorderColor { get; set; }
		public Color TopBorderColor { get; set; }
		public Color BottomBorderColor { get; set; }
		public int LeftBorderWidth { get; set; }
		public int RightBorderWidth { get; set; }
		public int TopBorderWidth { get; set; }
		public int BottomBorderWidth { get; set; }
		public int LeftTextDistance { get; set; }
		public int RightTextDistance { get; set; }
		public int TopTextDistance { get; set; }
		public int BottomTextDistance { get; set; }
		public VerticalAlignment VerticalAlignment { get; set; }

		internal TableCellFormat Clone() => (TableCellFormat)MemberwiseClone();
	}
}
