using System;
using System.Collections.Generic;
using DMF.Document.MetaInfo;

namespace DMF.Document.Data
{
	/// <summary>
	/// A set of typed values read and written by property or by name: the document itself or a
	/// row of one of its tables.
	/// </summary>
	public interface IDocumentRow
	{
		PropertyInfo[] Properties { get; }
		IDocumentTable DocumentTable { get; }
		int RowIndex { get; }
		PropertyInfo GetPropertyInfoByName(string name);
		object GetValue(PropertyInfo info);
		object GetValue(string name);
		void SetValue(PropertyInfo info, object value);
		void SetValue(string name, object value);
		string GetStringValue(PropertyInfo info);
		string GetStringValue(string name);
		DateTime? GetDateValue(string name);
		long GetLongValue(string name);
		DocumnetRowCellFormat GetFormat(PropertyInfo info);
		DocumentRowMerge[] GetMerges();
	}
}
