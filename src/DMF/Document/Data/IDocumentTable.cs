using System.Collections.Generic;
using DMF.Document.MetaInfo;

namespace DMF.Document.Data
{
	/// <summary>
	/// A table of a document: rows of cells over the columns in Properties.
	/// </summary>
	public interface IDocumentTable
	{
		string Name { get; }
		DMF.Document.Document Doc { get; }
		PropertyInfo[] Properties { get; }
		PropertyInfo GetPropertyByName(string name);
		int GetRowCount();
		/// <summary>The row at index, or null past the last row.</summary>
		IDocumentRow GetRow(int index);
		IDocumentRow NewRow();
		IDocumentRow AddNew();
		void RemoveRow(int index);
	}
}
