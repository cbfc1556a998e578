/*
 * Carries which table, row and field of a document report changed to EventDocumentReportField
 * handlers; the constructor sets all three once.
 */
using System;

namespace DMF.Report.Document
{
	public delegate void EventDocumentReportField(object sender, DocumentReportFieldChangeEventArgs args);

	public class DocumentReportFieldChangeEventArgs : EventArgs
	{
		public DocumentReportFieldChangeEventArgs(string table, int row, string field)
		{
			Table = table;
			Row = row;
			Field = field;
		}

		public string Table { get; private set; }
		public int Row { get; private set; }
		public string Field { get; private set; }
	}
}
