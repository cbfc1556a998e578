/*
 * A text cell whose Font and Format start null and are not serialized; SetFontData builds the font
 * from its parts.
 */
using System;
using System.Drawing;

namespace DMF.Report
{
	[Serializable]
	public class ReportTextCell : ReportCell
	{
		[NonSerialized]
		private Font _Font;
		[NonSerialized]
		private StringFormat _Format;

		public string Text { get; set; }

		public Font Font
		{
			get { return _Font; }
		}

		public StringFormat Format
		{
			get { return _Format; }
			set { _Format = value; }
		}

		public void SetFontData(string name, float size, FontStyle style, GraphicsUnit unit)
		{
			_Font = new Font(name, size, style, unit);
		}
	}
}
