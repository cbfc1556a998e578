using System;
using System.Collections.Generic;
using DMF.Document.MetaInfo;

namespace DMF.Document.Data
{
	/// <summary>
	/// A row of a document table; its changes are reported by the document.
	/// </summary>
	[Serializable]
	public class DocumentTableRow : AbstractDocumentRow
	{
		private readonly DocumentTable _Table;

		public DocumentTableRow(DocumentTable table)
		{
			_Table = table;
		}

		public override PropertyInfo[] Properties
		{
			get { return _Table.Properties; }
		}

		public override IDocumentTable DocumentTable
		{
			get { return _Table; }
		}

		public override int RowIndex
		{
			get { return _Table.IndexOf(this); }
		}

		protected override void OnValueChanged(PropertyInfo info, object oldValue, object newValue)
		{
			_Table.Doc.RaiseChanged(_Table.Name, RowIndex, info.Name);
		}
	}
}
