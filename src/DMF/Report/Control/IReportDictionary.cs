using System.Collections.Generic;
using System.Data;

namespace DMF.Report.Control
{
	/// <summary>
	/// The reference books (dictionaries) a document field can be filled from.
	/// </summary>
	public interface IReportDictionary
	{
		event ShowDictionaryEventHandler ShowDictionaryEvent;
		/// <summary>The value the last ShowDictionary picked.</summary>
		string DictionaryDataValue { get; }
		bool IsDicExists(int dictIndex);
		/// <summary>Shows dictionary dictIndex positioned on value; true when a value was picked.</summary>
		bool ShowDictionary(int dictIndex, string value);
		Dictionary<string, object> GetRecord(DataTable table, string num, string caption);
	}
}
