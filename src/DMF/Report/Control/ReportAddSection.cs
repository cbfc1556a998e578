using System;
using System.Collections.Generic;

namespace DMF.Report.Control
{
	/// <summary>
	/// A section added after the document pages (a receipt): a title and label/value lines.
	/// </summary>
	[Serializable]
	public class ReportAddSection
	{
		public ReportAddSection(List<string> labels, List<string> fields)
		{
			Labels = labels;
			Fields = fields;
		}

		public string Name { get; set; }
		public List<string> Labels { get; private set; }
		public List<string> Fields { get; private set; }
	}
}
