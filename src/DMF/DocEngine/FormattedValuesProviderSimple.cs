/*
 * Serves a document's printed values to the renderer without allowing edits. SelectRow moves a row
 * cursor between the header (tab 0) and a row of table "TABn". TryGetValue, TryGetValueRaw and
 * TryGetProp resolve names only against that row, so table fields must be read after SelectRow.
 * SaveValue and AddTableRow throw, and the other write-like calls return false, null or nothing.
 * The status stamp comes from a delegate given at construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using DMF.Document.Data;
using DMF.Document.MetaInfo;

namespace DMF.DocEngine
{
	/// <summary>
	/// Read-only printed values of a document; a SimpleVisualDocument's status text is printed as
	/// the stamp.
	/// </summary>
	public class FormattedValuesProviderSimple : FormattedValuesProviderBase
	{
		private readonly DMF.Document.Document _Document;
		private readonly string _CharCode, _Guid;
		private readonly Func<Bitmap> _Stamp;
		private readonly IDocValueFormatter _Formatter;
		/// <summary>
		/// The row that name lookups read. It starts as the document itself and becomes null when
		/// SelectRow names a missing table or row; after that every lookup reports not found.
		/// </summary>
		private IDocumentRow _Row;

		/// <summary>
		/// The lambda reads doc.Status on each GetStatusStamp call, so a Status set after
		/// construction still takes effect.
		/// </summary>
		public FormattedValuesProviderSimple(bool forExport, SimpleVisualDocument doc, IDocValueFormatter formatter)
			: this(doc.Document, doc.CharCode, doc.Guid, formatter, () => StampOf(doc.Status))
		{
		}

		public FormattedValuesProviderSimple(DMF.Document.Document document, string charCode, string guid, IDocValueFormatter formatter, Func<Bitmap> stamp)
		{
			_Document = document;
			_CharCode = charCode;
			_Guid = guid;
			_Formatter = formatter;
			_Stamp = stamp;
			_Row = document;
			// This must run after _Document is assigned, because the override enumerates
			// _Document.Properties.
			InitializeTempStorage();
		}

		/// <summary>The document whose values are printed.</summary>
		internal DMF.Document.Document Document
		{
			get { return _Document; }
		}

		public override string CharCode
		{
			get { return _CharCode; }
		}

		public override string Guid
		{
			get { return _Guid; }
		}

		public override int TabNum { get; set; }
		public override int RowIndex { get; set; }
		public override List<ReportSignerItem> SignerImages { get; set; }
		/// <summary>
		/// The accessors discard handlers, so nothing subscribed through this event is ever called.
		/// </summary>
		public override event DataFieldChanged FieldChanged
		{
			add { }
			remove { }
		}

		public override void SelectRow(int tab, int row)
		{
			base.SelectRow(tab, row);
			// A table is found by "TAB" plus its number, so tab 2 looks up "TAB2". Tab 0 means the
			// header and skips the lookup.
			IDocumentTable table = tab == 0 ? null : _Document.GetTable("TAB" + tab.ToString());
			// GetRow gives null past the last row. For example, row 5 of a 3-row table leaves _Row
			// null.
			_Row = tab == 0 ? _Document : table == null ? null : table.GetRow(row);
		}

		public override int GetTableRowsCount(int tabNum)
		{
			return _Document.GetTableRowCount("TAB" + tabNum.ToString());
		}

		private PropertyXInfo Find(string name)
		{
			return _Row == null ? null : _Row.GetPropertyInfoByName(name) as PropertyXInfo;
		}

		public override bool TryGetValue(string name, out string value, ref Style style)
		{
			PropertyXInfo p = Find(name);
			if (p == null)
			{
				value = string.Empty;
				return false;
			}
			// The formatter turns the stored text into printed text. A format set on the cell goes
			// to ApplyFormat with the caller's style, and the result replaces style; without one,
			// the style is returned as given.
			value = _Formatter.GetFormattedValue(p, _Row.GetStringValue(p));
			DocumnetRowCellFormat format = _Row.GetFormat(p);
			if (format != null)
			{
				style = ApplyFormat(style, format);
			}
			return true;
		}

		public override bool TryGetValueRaw(string name, out string value)
		{
			PropertyXInfo p = Find(name);
			value = p == null ? string.Empty : _Row.GetStringValue(p);
			return p != null;
		}

		public override bool TryGetProp(string name, out SimpleVisualDocument.PropertyInfo pInfo)
		{
			PropertyXInfo p = Find(name);
			// N8 counts as a barcode only when the char code is "1010". A "hidden" extended
			// property marks the field as not printing.
			pInfo = p == null ? null : new SimpleVisualDocument.PropertyInfo(p, TabNum, CharCode == "1010")
			{
				Format = _Row.GetFormat(p),
				NotPrinting = p.ExtendedProperties.Contains("hidden")
			};
			return p != null;
		}

		public override int GetTableIndex(string propertyName)
		{
			// A header field gives 0. Otherwise the result is the number parsed from the name of
			// the first table property that has such a column. An unknown name also gives 0, so 0
			// alone does not prove the field is in the header.
			if (_Document.FieldExists(propertyName))
			{
				return 0;
			}
			foreach (PropertyInfo p in _Document.Properties)
			{
				if (p.IsTable && p.GetPropertyByName(propertyName) != null)
				{
					return DMF.Document.Document.ParseTabNumber(p.Name);
				}
			}
			return 0;
		}

		public override DocumentRowMerge[] GetMerges()
		{
			// The header (TabNum 0), or no selected row, gives null rather than an empty array.
			return TabNum == 0 || _Row == null ? null : _Row.GetMerges();
		}

		public override void SaveValue(SimpleVisualDocument.PropertyInfo propertyInfo, object value, bool dictionarySelection)
		{
			throw new InvalidOperationException("The document is read-only");
		}

		public override string GetRefBookValue(PropertyXInfo propertyXInfo, string value)
		{
			return null;
		}

		public override void AddTableRow(int table, int beforeRow)
		{
			throw new InvalidOperationException("The document is read-only");
		}

		public override bool RemoveTableRow(int table, int row)
		{
			return false;
		}

		public override Bitmap GetStatusStamp()
		{
			// Each call runs the delegate again; through StampOf, each call builds a new bitmap.
			return _Stamp == null ? null : _Stamp();
		}

		private static Bitmap StampOf(string status)
		{
			// A null status, or any text not listed, falls to default and gives no stamp.
			// "revoked" uses the blocked image.
			switch (status)
			{
				case "accepted":
					return Resources.Images.imgDocImported;
				case "rejected":
					return Resources.Images.imgDocReturned;
				case "delivered":
					return Resources.Images.imgDocDelivered;
				case "revoked":
					return Resources.Images.blocked;
				default:
					return null;
			}
		}

		public override Dictionary<string, object> GetRecord(DataTable table, string num, string caption)
		{
			return null;
		}

		protected override void InitializeTempStorage()
		{
			foreach (PropertyInfo p in _Document.Properties)
			{
				// Properties whose names start with these prefixes get a null entry in the base
				// class's _TempValueStorage.
				if (p.Name.StartsWith("IMAGEFIELD") || p.Name.StartsWith("POSNAME") || p.Name.StartsWith("POSTNAME") || p.Name.StartsWith("SIGNERINFO"))
				{
					_TempValueStorage[p.Name] = null;
				}
			}
		}
	}
}
