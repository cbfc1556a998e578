using System;
using System.Collections.Generic;

namespace DMF.Report.Control
{
	public delegate void ShowDictionaryEventHandler(object sender, ShowDictionaryEventArgs arg);

	/// <summary>
	/// Asks the document for what a dictionary needs before it is shown: the period, a filter and
	/// the values of the fields it depends on.
	/// </summary>
	public class ShowDictionaryEventArgs : EventArgs
	{
		private readonly List<DocDicData> _DicDocData = new List<DocDicData>();

		public string Filter { get; set; }
		/// <summary>The organisation whose records an organisation's own book (a table with IDORG) lists.</summary>
		public long FirmCode { get; set; }
		public DateTime DocPerDate { get; set; }
		public CellInfo DicCellInfo { get; set; }
		public bool IsDicInited { get; set; }

		public List<DocDicData> DicDocData
		{
			get { return _DicDocData; }
		}
	}
}
