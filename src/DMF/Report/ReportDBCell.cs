using System;
using System.Drawing;

namespace DMF.Report
{
	/// <summary>
	/// A cell showing the value of a document field.
	/// </summary>
	[Serializable]
	public class ReportDBCell : ReportCell
	{
		[NonSerialized]
		private Font _Font = SystemFonts.DefaultFont;

		public string FieldName { get; set; }

		public Font Font
		{
			get { return _Font; }
			set { _Font = value; }
		}
	}
}
