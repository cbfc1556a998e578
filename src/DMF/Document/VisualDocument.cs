using System;
using DMF.Report;

namespace DMF.Document
{
	/// <summary>
	/// A document with a printed layout (Report).
	/// </summary>
	[Serializable]
	public class VisualDocument : Document
	{
		private ReportShema _Report = new ReportShema();

		public ReportShema Report
		{
			get { return _Report; }
			set { _Report = value ?? new ReportShema(); }
		}
	}
}
