using System;
using System.Xml;
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;

namespace DMF.DocEngine
{
	/// <summary>
	/// A read-only document made of a template and the document XML (ROW elements), for printing
	/// without the document's card.
	/// </summary>
	public class SimpleVisualDocument
	{
		/// <summary>A field as the renderer and editor see it.</summary>
		public class PropertyInfo
		{
			public PropertyInfo(PropertyXInfo pXInfo, int tabNum, bool checkN8AsBarcode)
			{
				PXInfo = pXInfo;
				TabNum = tabNum;
				IsBarcode = pXInfo.ExtendedProperties.Contains("barcode") || (checkN8AsBarcode && pXInfo.Name == "N8");
			}

			public PropertyXInfo PXInfo { get; private set; }
			public int TabNum { get; private set; }
			public bool IsBarcode { get; private set; }
			public DocumnetRowCellFormat Format { get; set; }
			public bool NotPrinting { get; set; }
			public bool BlockedReceiverEditing { get; set; }
		}

		private readonly RTFDocument _Document;

		public SimpleVisualDocument(string xmlData, string charCode, string guid, string schema, RTFDocument template)
		{
			CharCode = charCode;
			Guid = guid;
			Schema = schema;
			_Document = RTFDocument.FromBinaryRTFString(template.ToBinaryString());
			_Document.Script = null;
			_Document.Clear();
			if (!string.IsNullOrEmpty(xmlData))
			{
				var xml = new XmlDocument();
				xml.LoadXml(xmlData);
				_Document.ReadXml(xml.DocumentElement);
			}
		}

		public string CharCode { get; private set; }
		public string Guid { get; private set; }
		/// <summary>The RTF layout.</summary>
		public string Schema { get; private set; }
		/// <summary>Text of the status stamp ("accepted", "rejected", ...), or null for none.</summary>
		public string Status { get; set; }
		public bool TSPOCSP { get; set; }

		public RTFDocument Document
		{
			get { return _Document; }
		}

		/// <summary>Digits after the decimal point of amounts (the template's um_digit).</summary>
		public string UmDigit
		{
			get { return _Document.GetAttribute("um_digit"); }
		}
	}
}
