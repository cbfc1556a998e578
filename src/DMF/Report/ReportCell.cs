using System;
using System.Drawing;

namespace DMF.Report
{
	/// <summary>
	/// A cell of a report row.
	/// </summary>
	[Serializable]
	public abstract class ReportCell
	{
		public int CellIndex { get; set; }
		public Color BackColor { get; set; } = Color.Transparent;
		public Color BrushColor { get; set; } = Color.Black;
		/// <summary>The cell is drawn by the print itself, not by the layout.</summary>
		public bool isPrinted { get; set; }
	}
}
