/*
 * Holds optional formatting overrides for one cell. Each member is nullable so that only the
 * members set replace the template's formatting, and IsEmpty is true when none is set.
 */
using System;
using System.Drawing;

namespace DMF.Document.Data
{
	/// <summary>
	/// Formatting of one field or cell set by the document; null members keep the template's.
	/// </summary>
	[Serializable]
	public class DocumnetRowCellFormat
	{
		public enum HAlign
		{
			Left,
			Center,
			Right
		}

		public int? FontSize { get; set; }
		public bool? FontBold { get; set; }
		public bool? FontItalic { get; set; }
		public bool? FontUnderline { get; set; }
		public Color? ForeColor { get; set; }
		public Color? BackColor { get; set; }
		public bool? BorderLeft { get; set; }
		public bool? BorderRight { get; set; }
		public bool? BorderTop { get; set; }
		public bool? BorderBottom { get; set; }
		public HAlign? Align { get; set; }
		public int? LeftIdent { get; set; }

		public bool IsEmpty
		{
			get
			{
				// Every member must be listed here. A member left out would let a format that sets
				// only that member count as empty.
				return FontSize == null && FontBold == null && FontItalic == null && FontUnderline == null && ForeColor == null && BackColor == null
					&& BorderLeft == null && BorderRight == null && BorderTop == null && BorderBottom == null && Align == null && LeftIdent == null;
			}
		}
	}
}
