using System;
using System.Collections.Generic;
using System.Drawing;

namespace DMF.Report
{
	/// <summary>
	/// The printed layout of a visual document: rows of cells, and what the print adds to them.
	/// </summary>
	[Serializable]
	public class ReportShema
	{
		private readonly List<ReportRow> _Rows = new List<ReportRow>();

		public string CharCode { get; set; }
		/// <summary>Key of the organisation the layout is licensed to; null blocks printing.</summary>
		public string Key { get; set; }
		public string OrgEDRPOU { get; set; }
		[NonSerialized]
		private Image _QrSignerInfoImage;

		public Image QrSignerInfoImage
		{
			get { return _QrSignerInfoImage; }
			set { _QrSignerInfoImage = value; }
		}

		public string SignersText { get; set; }

		public List<ReportRow> Rows
		{
			get { return _Rows; }
		}

		public List<ReportRow> RowList
		{
			get { return _Rows; }
		}
	}
}
