using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using DMF.Document.Data;
using DMF.Document.MetaInfo;

namespace DMF.DocEngine
{
	/// <summary>
	/// Supplies a renderer or editor with the printed values of a document and takes edits back.
	/// Signature images, signer text and positions are kept in a temporary storage by field name
	/// (IMAGEFIELDn, POSNAMEn, POSTNAMEn, SIGNERINFO) and printed in place of the stored values.
	/// </summary>
	public abstract class FormattedValuesProviderBase
	{
		protected readonly Dictionary<string, object> _TempValueStorage = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		protected readonly List<ReportImageFieldInfo> _NewImageFields = new List<ReportImageFieldInfo>();

		public abstract string CharCode { get; }
		public abstract string Guid { get; }
		public abstract int TabNum { get; set; }
		public abstract int RowIndex { get; set; }
		public abstract event DataFieldChanged FieldChanged;
		public abstract List<ReportSignerItem> SignerImages { get; set; }

		/// <summary>Set once a save has refilled the exchange sides table (TAB9000).</summary>
		protected bool RouteTableChanged { get; set; }
		public bool PrintSignImages { get; set; }
		public bool PrintStatusStamps { get; set; }
		public string SignsDescription { get; set; }
		public List<Image> SignQRImageList { get; set; }

		public abstract int GetTableRowsCount(int tabNum);
		public abstract bool TryGetValue(string name, out string value, ref Style style);
		public abstract bool TryGetValueRaw(string name, out string value);
		public abstract bool TryGetProp(string name, out SimpleVisualDocument.PropertyInfo pInfo);
		public abstract int GetTableIndex(string propertyName);
		public abstract DocumentRowMerge[] GetMerges();
		public abstract void SaveValue(SimpleVisualDocument.PropertyInfo propertyInfo, object value, bool dictionarySelection);
		public abstract string GetRefBookValue(PropertyXInfo propertyXInfo, string value);
		public abstract void AddTableRow(int table, int beforeRow);
		public abstract bool RemoveTableRow(int table, int row);
		public abstract Bitmap GetStatusStamp();
		public abstract Dictionary<string, object> GetRecord(DataTable table, string num, string caption);
		protected abstract void InitializeTempStorage();

		/// <summary>Makes row of table tab (0 for the header) the current one for TryGetValue.</summary>
		public virtual void SelectRow(int tab, int row)
		{
			TabNum = tab;
			RowIndex = row;
		}

		/// <summary>
		/// Fills the temporary slots from SignerImages and SignsDescription: slot n of
		/// IMAGEFIELD/POSNAME/POSTNAME gets the n-th signer (1-based), SIGNERINFO the signer text.
		/// </summary>
		public void FillTempStorage()
		{
			var keys = new List<string>(_TempValueStorage.Keys);
			foreach (string key in keys)
			{
				object value = null;
				if (key.StartsWith("SIGNERINFO", StringComparison.OrdinalIgnoreCase))
				{
					value = SignsDescription;
				}
				else
				{
					ReportSignerItem signer = SignerBySlot(key);
					if (signer != null)
					{
						if (key.StartsWith("IMAGEFIELD", StringComparison.OrdinalIgnoreCase))
						{
							value = PrintSignImages ? signer.ImageData : null;
						}
						else if (key.StartsWith("POSNAME", StringComparison.OrdinalIgnoreCase))
						{
							value = signer.PosName;
						}
						else if (key.StartsWith("POSTNAME", StringComparison.OrdinalIgnoreCase))
						{
							value = signer.SignerName;
						}
					}
				}
				_TempValueStorage[key] = value;
			}
		}

		private ReportSignerItem SignerBySlot(string key)
		{
			int i = key.Length;
			while (i > 0 && char.IsDigit(key[i - 1]))
			{
				i--;
			}
			int n;
			if (SignerImages == null || !int.TryParse(key.Substring(i), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 1 || n > SignerImages.Count)
			{
				return null;
			}
			return SignerImages[n - 1];
		}

		/// <summary>The printed value of a field: a filled temporary slot first, then the document's value.</summary>
		public bool TryGetPrintValue(string name, out object value, ref Style style)
		{
			object temp;
			if (_TempValueStorage.TryGetValue(name, out temp) && temp != null)
			{
				value = temp;
				return true;
			}
			string text;
			bool found = TryGetValue(name, out text, ref style);
			value = text;
			return found;
		}

		protected Style ApplyFormat(Style style, DocumnetRowCellFormat format)
		{
			Style result = style ?? new Style();
			if (format.FontSize.HasValue)
			{
				result.FontSize = format.FontSize;
			}
			result.Bold = format.FontBold ?? result.Bold;
			result.Italic = format.FontItalic ?? result.Italic;
			result.Underline = format.FontUnderline ?? result.Underline;
			result.ForeColor = format.ForeColor ?? result.ForeColor;
			result.BackColor = format.BackColor ?? result.BackColor;
			if (format.Align.HasValue)
			{
				result.Alignment = format.Align == DocumnetRowCellFormat.HAlign.Center ? StringAlignment.Center
					: format.Align == DocumnetRowCellFormat.HAlign.Right ? StringAlignment.Far : StringAlignment.Near;
			}
			return result;
		}
	}
}
