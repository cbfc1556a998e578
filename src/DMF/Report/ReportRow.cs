/*
 * A report row: Cells returns the same list that Add appends to.
 */
using System;
using System.Collections.Generic;

namespace DMF.Report
{
	[Serializable]
	public class ReportRow
	{
		private readonly List<ReportCell> _Cells = new List<ReportCell>();

		public List<ReportCell> Cells
		{
			get { return _Cells; }
		}

		public void Add(ReportCell cell)
		{
			_Cells.Add(cell);
		}
	}
}
