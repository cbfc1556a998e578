using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows.Forms;
using ZvitInterface;

namespace DMF.Report.Control
{
	/// <summary>
	/// The program's reference books (the list of HBDICT through IRefBook) for a document's fields: shows a book's
	/// records for the user to pick one, positioned on the field's value.
	/// </summary>
	public class ReportDictionary : IReportDictionary
	{
		public event ShowDictionaryEventHandler ShowDictionaryEvent;

		/// <summary>The record the last ShowDictionary picked, as a field keeps it: &lt;dictionary-value name value&gt; with a &lt;field name value type/&gt; per column.</summary>
		public string DictionaryDataValue { get; private set; }

		public bool IsDicExists(int dictIndex)
		{
			return ObjHelper.GetRefBook.GetDictParamByCode(dictIndex).ContainsKey("dictTableName");
		}

		public bool ShowDictionary(int dictIndex, string value)
		{
			DictionaryDataValue = null;
			// The document gives its organisation, period, filter and the values the book depends on.
			var arg = new ShowDictionaryEventArgs();
			ShowDictionaryEvent?.Invoke(this, arg);
			IRefBook refBook = ObjHelper.GetRefBook;
			DataTable rows = refBook.GetDictionaryRows(dictIndex, arg.FirmCode);
			if (rows == null)
				return false;
			// The document's filter (a row filter expression) narrows the records shown.
			if (!string.IsNullOrEmpty(arg.Filter))
				rows.DefaultView.RowFilter = arg.Filter;
			// The value of each document field that the field's "dicfilter" names keeps only the records whose column named like that field
			// holds it (of a picked record, its value); a field the book has no column for does not narrow it.
			foreach (DocDicData data in arg.DicDocData.Where(d => !string.IsNullOrEmpty(d.Value) && rows.Columns.Contains(d.FieldName)))
			{
				string held = data.Value.StartsWith("<dictionary-value") ? System.Xml.Linq.XElement.Parse(data.Value).Attribute("value")?.Value : data.Value;
				foreach (DataRow row in rows.Select().Where(r => Convert.ToString(r[data.FieldName]) != held))
					rows.Rows.Remove(row);
			}
			Dictionary<string, object> record = GetRecord(rows, value, refBook.GetDictCaptionByName(rows.TableName));
			if (record == null)
				return false;
			var sb = new StringBuilder();
			sb.AppendFormat("<dictionary-value name=\"{0}\" value=\"{1}\">", Xml(Value(record, "NAME")), Xml(Value(record, "NUM") ?? Value(record, "CODE")));
			foreach (DataColumn column in rows.Columns)
				sb.AppendFormat("<field name=\"{0}\" value=\"{1}\" type=\"{2}\"/>", column.ColumnName, Xml(Value(record, column.ColumnName)), column.DataType.Name);
			DictionaryDataValue = sb.Append("</dictionary-value>").ToString();
			return true;
		}

		/// <summary>
		/// Shows the records of the table under the caption, the one whose NUM (or NAME) is num chosen; the record the user picks,
		/// by column name, or null when the user cancels.
		/// </summary>
		public Dictionary<string, object> GetRecord(DataTable table, string num, string caption)
		{
			using (var form = new DictionaryForm(table, num, caption))
			{
				if (form.ShowDialog() != DialogResult.OK || form.Picked == null)
					return null;
				return table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => form.Picked[c]);
			}
		}

		private static string Value(Dictionary<string, object> record, string column)
		{
			return record.TryGetValue(column, out object value) && value != null && value != DBNull.Value ? value.ToString() : null;
		}

		private static string Xml(string text)
		{
			return SecurityElement.Escape(text ?? string.Empty);
		}
	}
}
