using System;

namespace DMF.Report
{
	/// <summary>
	/// Page margins in inches.
	/// </summary>
	[Serializable]
	public class ReportMargin
	{
		public float Left { get; set; }
		public float Top { get; set; }
		public float Right { get; set; }
		public float Bottom { get; set; }
	}
}
