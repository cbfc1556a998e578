using System;
using System.Collections.Generic;

namespace DMF.Report.Control
{
	/// <summary>
	/// Sections printed with a document. With CreateDocument they form a PDF of their own,
	/// returned in DocumentData; otherwise they follow the document pages.
	/// </summary>
	[Serializable]
	public class ReportAddInfo
	{
		public List<ReportAddSection> Sections { get; set; }
		public bool CreateDocument { get; set; }
		public byte[] DocumentData { get; set; }
	}
}
