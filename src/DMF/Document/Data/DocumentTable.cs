/*
 * Holds the rows of one table property and reports to the owning document every cell whose row
 * position changes. Unless the document's "doc_ban_creation_first_row" attribute is "1", a new
 * table starts with one empty row. An insert or removal raises a change for every column of every
 * row from that index on, because the later rows shift by one.
 */
using System;
using System.Collections.Generic;
using DMF.Document.MetaInfo;

namespace DMF.Document.Data
{
	/// <summary>
	/// A table of a document: rows over the columns of its table property.
	/// </summary>
	[Serializable]
	public class DocumentTable : IDocumentTable
	{
		private readonly DMF.Document.Document _Doc;
		private readonly PropertyInfo _Info;
		private readonly List<DocumentTableRow> _Rows = new List<DocumentTableRow>();

		public DocumentTable(DMF.Document.Document doc, PropertyInfo info)
		{
			_Doc = doc;
			_Info = info;
			// The attribute is read once here, so setting it later does not change this table
			// until Document.Clear reads it again.
			if (doc.GetAttribute("doc_ban_creation_first_row") != "1")
			{
				_Rows.Add(new DocumentTableRow(this));
			}
		}

		public string Name
		{
			get { return _Info.Name; }
		}

		public DMF.Document.Document Doc
		{
			get { return _Doc; }
		}

		public PropertyInfo[] Properties
		{
			get { return _Info.PropertyTable; }
		}

		public PropertyInfo GetPropertyByName(string name)
		{
			return _Info.GetPropertyByName(name);
		}

		public int GetRowCount()
		{
			return _Rows.Count;
		}

		public IDocumentRow GetRow(int index)
		{
			return index >= 0 && index < _Rows.Count ? _Rows[index] : null;
		}

		internal int IndexOf(DocumentTableRow row)
		{
			return _Rows.IndexOf(row);
		}

		public IDocumentRow NewRow()
		{
			return InsertRow(_Rows.Count);
		}

		public IDocumentRow AddNew()
		{
			return NewRow();
		}

		public IDocumentRow InsertRow(int before)
		{
			var row = new DocumentTableRow(this);
			// The position is clamped: -3 becomes 0, and 10 in a 4-row table becomes 4, which
			// appends.
			before = Math.Max(0, Math.Min(before, _Rows.Count));
			_Rows.Insert(before, row);
			// Inserting at 1 into 3 rows gives 4 rows, and rows 1 through 3 are each reported for
			// every column.
			for (int i = before; i < _Rows.Count; i++)
			{
				foreach (PropertyInfo p in Properties)
				{
					_Doc.RaiseChanged(Name, i, p.Name);
				}
			}
			return row;
		}

		public void RemoveRow(int index)
		{
			if (index < 0 || index >= _Rows.Count)
			{
				throw new ArgumentOutOfRangeException("index");
			}
			_Rows.RemoveAt(index);
			// The loop also reaches the old last index, which is now empty. Removing index 1 of 4
			// rows reports rows 1, 2 and 3.
			for (int i = index; i <= _Rows.Count; i++)
			{
				foreach (PropertyInfo p in Properties)
				{
					_Doc.RaiseChanged(Name, i, p.Name);
				}
			}
		}

		internal void Clear(bool keepFirstRow)
		{
			// Clearing raises no changes.
			_Rows.Clear();
			if (keepFirstRow)
			{
				_Rows.Add(new DocumentTableRow(this));
			}
		}
	}
}
