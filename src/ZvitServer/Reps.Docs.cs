using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DMF.Config;
using DMF.Document;
using DMF.Document.MetaInfo;
using ICSharpCode.SharpZipLib.Zip;
using ZvitData;
using ZvitInterface;
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	/// <summary>
	/// Opening and exporting the documents of the cards. A card keeps its document in CARD.DOCDATA: an RTF
	/// document (its binary string) for primary documents, the file of the tax format (DECLAR) for the others.
	/// </summary>
	public partial class Reps
	{
		#region Open

		public ZDocumentImplData OpenDocument(long cardCode, bool withBlocking = false, DocAttributes attributes = null) => Open(cardCode, true, withBlocking);

		/// <summary>The card with its document, not held for the user: every caller reads the document, whatever the flag.</summary>
		public ZDocumentImplData OpenDocumentWithoutBlocking(long cardCode, bool withData) => Open(cardCode, true, false);

		public ZDocumentImplData OpenDocumentWithoutData(long cardCode, bool withBlocking) => Open(cardCode, false, withBlocking);

		public ZDocumentImplData OpenDocumentForProp(long cardCode) => Open(cardCode, true, false);

		public ZDocumentImplData GetRstDocPropInfo(long cardCode, int idUser) => Open(cardCode, false, false);

		/// <summary>The document with the file it was stored from, for exports that work on the file itself.</summary>
		public ZDocumentImplData OpenDocumentFromArchive(long cardCode)
		{
			ZDocumentImplData doc = Open(cardCode, true, false);
			doc.IsArchivedDoc = true;
			doc.XMLArchive = Db.Scalar("SELECT DOCDATA FROM CARD WHERE CODE = @p0", cardCode) as byte[];
			return doc;
		}

		/// <summary>
		/// The card with its form, statuses, stored check errors and, with data, its document (a document of the tax format
		/// with its form's script, FORMS.SCRIPT). Opening with blocking
		/// holds the card for this user; a card held by another user opens read-only and blocked.
		/// </summary>
		private ZDocumentImplData Open(long cardCode, bool withData, bool block)
		{
			DataTable t = Db.Select("SELECT C.FORM, C.IDORG, C.FORMNAME, C.SENDSTT, C.DOCSTATUS, C.OPENEDBY, C.INTRASH, C.CHARCODE" + (withData ? ", C.DOCDATA" : "") +
				", R.CODE AS RDCODE, R.CHARCODE AS RDCHARCODE, R.GUID, R.ROUTE, R.SDOCTYPE FROM CARD C LEFT JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE C.CODE = @p0 ORDER BY R.CODE LIMIT 1", cardCode);
			if (t.Rows.Count == 0)
				throw new ArgumentException("No document with the code " + cardCode);
			DataRow r = t.Rows[0];
			bool rtf = !r.IsNull("RDCODE");
			VisualDocument doc = null;
			if (withData && !r.IsNull("DOCDATA"))
				doc = rtf ? RTFDocument.FromBinaryRTFString(Encoding.UTF8.GetString((byte[])r["DOCDATA"])) : DeclarDocument((byte[])r["DOCDATA"]);
			string holder = r["OPENEDBY"] as string;
			bool blocked = holder != null && holder != Environment.UserName;
			if (block && !blocked)
				SetCard(cardCode, "OPENEDBY", Environment.UserName);
			RepDS.CARDDataTable card = GetCardData(cardCode, false);
			var data = new ZDocumentImplData(doc ?? new VisualDocument())
			{
				FCardCode = cardCode,
				FCardData = card.Count > 0 ? card[0] : null,
				FormCode = r.IsNull("FORM") ? 0 : Convert.ToInt64(r["FORM"]),
				InitIdOrg = r.IsNull("IDORG") ? 0 : Convert.ToInt64(r["IDORG"]),
				FDocumentName = r["FORMNAME"] as string,
				FDocSendStt = (DocSendStt)(r.IsNull("SENDSTT") ? 0 : Convert.ToInt32(r["SENDSTT"])),
				FStatus = (DocStatus)(r.IsNull("DOCSTATUS") ? 0 : Convert.ToInt32(r["DOCSTATUS"])),
				IsBlocked = blocked,
				ReadOnly = blocked || !r.IsNull("INTRASH") && Convert.ToInt32(r["INTRASH"]) != 0
			};
			DocErrorInfoList errors;
			LoadDocErrorInfo(cardCode, out errors);
			data.ErrorInfo = errors;
			RepDS.DOCSIGNDataTable signs = Signs(false, cardCode, null);
			data.FDocSignData = signs.Count > 0 ? signs[signs.Count - 1] : null;
			if (rtf)
				data.FTmpl = new ZRTFTemplateImplData
				{
					CardCode = cardCode,
					CharCode = r["RDCHARCODE"] as string ?? r["CHARCODE"] as string,
					DocName = r["FORMNAME"] as string,
					GUID = r["GUID"] as string,
					Route = (RTFDocRoute)(r.IsNull("ROUTE") ? 0 : Convert.ToInt32(r["ROUTE"])),
					SDocType = r.IsNull("SDOCTYPE") ? -1 : Convert.ToInt32(r["SDOCTYPE"]),
					RtfDocTmpl = doc as RTFDocument,
					TmplDS = new RTFTmplDS()
				};
			else
				data.FTmpl = new ZTemplateImplData { FormPart = GetFormPart(data.FormCode),
					FTmplData = (RTFTmplDS.RDTEMPLATERow)new RTFTmplDS.RDTEMPLATEDataTable().Rows.Add(data.FormCode, r["CHARCODE"], r["FORMNAME"]) };
			if (rtf)
				Db.Fill(((ZRTFTemplateImplData)data.FTmpl).TmplDS.RDCARD, "SELECT * FROM RDCARD WHERE CARDCODE = @p0", cardCode);
			else if (doc != null)
				doc.Script = new DMF.Document.Script.VBDocumentScript(Db.Scalar<string>("SELECT SCRIPT FROM FORMS WHERE CODE = @p0", data.FormCode));
			return data;
		}

		/// <summary>A document of the tax format: the fields of DECLARBODY (rows of tables left out) as the header.</summary>
		private static VisualDocument DeclarDocument(byte[] file)
		{
			var doc = new VisualDocument();
			XmlElement body = Declar(file)?.SelectSingleNode("/DECLAR/DECLARBODY") as XmlElement;
			if (body == null)
				return doc;
			var cls = new ClassInfo { Name = "DECLAR" };
			var fields = body.ChildNodes.OfType<XmlElement>().Where(e => !e.HasAttribute("ROWNUM")).GroupBy(e => e.Name).Select(g => g.First()).ToList();
			foreach (XmlElement e in fields)
				cls.Add(new PropertyXInfo { Name = e.Name, Type = TypeProperty.String });
			doc.Class = cls;
			doc.AutoCalcEnabled = false;
			foreach (XmlElement e in fields)
				doc.SetValue(e.Name, e.InnerText);
			doc.AutoCalcEnabled = true;
			return doc;
		}

		private static XmlDocument Declar(byte[] file)
		{
			var xml = new XmlDocument();
			try
			{
				using (var ms = new MemoryStream(file ?? new byte[0]))
					xml.Load(ms);
				return xml;
			}
			catch (XmlException)
			{
				return null;
			}
		}

		/// <summary>Writes the header values of a document of the tax format back into its stored file.</summary>
		private static void SaveDeclar(long cardCode, VisualDocument doc)
		{
			XmlDocument xml = Declar(Db.Scalar("SELECT DOCDATA FROM CARD WHERE CODE = @p0", cardCode) as byte[]);
			XmlElement body = xml?.SelectSingleNode("/DECLAR/DECLARBODY") as XmlElement;
			if (body == null)
				throw new InvalidDataException("The document " + cardCode + " has no DECLAR/DECLARBODY");
			foreach (PropertyInfo p in doc.Properties.Where(p => !p.IsTable))
			{
				XmlElement e = body.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.Name == p.Name && !x.HasAttribute("ROWNUM"));
				if (e != null)
					e.InnerText = doc.GetStringValue(p) ?? "";
			}
			using (var ms = new MemoryStream())
			{
				xml.Save(ms);
				Db.Execute("UPDATE CARD SET DOCDATA = @p1, MODDATE = @p2 WHERE CODE = @p0", cardCode, ms.ToArray(), DateTime.Now);
			}
		}

		#endregion

		#region Export

		/// <summary>The file of the card: its stored file name (else a new one of the form's code) and body, a primary document's in universal XML
		/// (as it is exchanged); null when the card has no document.</summary>
		private ZDocExpItem ExportItem(long cardCode)
		{
			DataTable t = Db.Select("SELECT FILENAME, DOCDATA, CHARCODE, IDORG, EXISTS (SELECT 1 FROM RDCARD WHERE CARDCODE = @p0) AS RTF FROM CARD WHERE CODE = @p0", cardCode);
			if (t.Rows.Count == 0 || t.Rows[0].IsNull("DOCDATA"))
				return null;
			var body = (bool)t.Rows[0]["RTF"] ? PortableXml(new[] { cardCode }, Convert.ToInt64(t.Rows[0]["IDORG"])) : (byte[])t.Rows[0]["DOCDATA"];
			string name = t.Rows[0]["FILENAME"] as string;
			var item = new ZDocExpItem { FileName = string.IsNullOrEmpty(name) ? (t.Rows[0]["CHARCODE"] as string ?? "") + Guid.NewGuid().ToString("N").ToUpper() + ".XML" : name, FileBody = body };
			try
			{
				item.DocXmlData = Encoding.UTF8.GetString(body);
				new XmlDocument().LoadXml(item.DocXmlData.TrimStart('\uFEFF'));
			}
			catch (XmlException ex)
			{
				item.ValidationException = new ExportZDocXMLValidationException(ex.Message, new List<string> { item.FileName + "^" + ex.LineNumber + "^" + ex.Message });
			}
			return item;
		}

		public List<ZDocExpItem> ExportToXmlEx(long cardCode, bool withSigns, WRITE_YOUR_ID writeId)
		{
			ZDocExpItem item = ExportItem(cardCode);
			if (item != null && withSigns)
				item.DocSignTable = Signs(true, cardCode, null);
			return new List<ZDocExpItem> { item };
		}

		public List<ZDocExpItem> ExportToXmlEx(long cardCode, long formCode, bool withSigns, WRITE_YOUR_ID writeId, bool validate, int idUser) => ExportToXmlEx(cardCode, withSigns, writeId);

		/// <summary>The card's file with its signing rows; the file goes into the first row when it has none (a new, unsaved row, CODE -1, when the card has no row).</summary>
		public ZDocExpItem ExportRTFDocument(long cardCode, long idUser)
		{
			ZDocExpItem item = ExportToXmlEx(cardCode, true, WRITE_YOUR_ID.YOURSELF)[0];
			if (item == null)
				return null;
			if (item.DocSignTable.Count == 0)
			{
				RepDS.DOCSIGNRow row = item.DocSignTable.NewDOCSIGNRow();
				row.CODE = -1;
				row.CARDCODE = cardCode;
				row.FILENAME = item.FileName;
				row.SIGNNUM = 0;
				item.DocSignTable.AddDOCSIGNRow(row);
			}
			if (item.DocSignTable[0].IsSIGNFILENull())
				item.DocSignTable[0].SIGNFILE = item.FileBody;
			return item;
		}

		public byte[] GetNativeDataForSign(long cardCode, out string fileName)
		{
			ZDocExpItem item = ExportItem(cardCode);
			fileName = item?.FileName;
			return item?.FileBody;
		}

		/// <summary>The check of the document's file: a file that is not well-formed XML gives its errors.</summary>
		public ZDocExpItem ValidateDocAccordingXSD(long cardCode, VisualDocument document) => ExportItem(cardCode);

		/// <summary>
		/// The documents in universal XML (/ZVIT/ORG with the organisation's EDRPOU, a CARD each: FIELDS and the DOCUMENT rows),
		/// written to a server temporary file; its id.
		/// </summary>
		public Guid ExportPortableXML(List<PrimaryDocInfoMin> docs, long firmCode, long idUser)
		{
			byte[] xml = PortableXml(docs.Select(d => d.CardCode), firmCode);
			var progress = DMFEnvironment.GetObject<IProgress>();
			Guid id = progress.CreateEmptyServerFileStream();
			progress.WriteBufferToTempFile(id, xml, xml.Length);
			return id;
		}

		/// <summary>The cards in universal XML: /ZVIT/ORG with the organisation's EDRPOU, a CARD each: FIELDS and the DOCUMENT rows.</summary>
		private byte[] PortableXml(IEnumerable<long> cardCodes, long firmCode)
		{
			var xml = new XmlDocument();
			XmlElement org = (XmlElement)xml.AppendChild(xml.CreateElement(ZDocImpItem.UNIXML_ROOT)).AppendChild(xml.CreateElement("ORG"));
			void Add(XmlElement parent, string name, object value)
			{
				if (value != null && value != DBNull.Value)
					parent.AppendChild(xml.CreateElement(name)).InnerText = value is DateTime d ? d.ToString("dd.MM.yyyy") : value.ToString();
			}
			Add((XmlElement)org.AppendChild(xml.CreateElement("FIELDS")), "EDRPOU", FirmEdrpou(firmCode));
			foreach (long cardCode in cardCodes)
			{
				DataTable t = Db.Select("SELECT CHARCODE, FORMNAME, DOCID, DOC_OUTID, DOCNUM, DOCDATE, SENDSTT, FILENAME, (SELECT GUID FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1) AS GLOBALTMPLID FROM CARD WHERE CODE = @p0", cardCode);
				if (t.Rows.Count == 0)
					continue;
				XmlElement card = (XmlElement)org.AppendChild(xml.CreateElement("CARD")), fields = (XmlElement)card.AppendChild(xml.CreateElement("FIELDS"));
				DataRow r = t.Rows[0];
				Add(fields, "CHARCODE", r["CHARCODE"]);
				Add(fields, "DOCNAME", r["FORMNAME"]);
				Add(fields, "DOCID", r["DOCID"]);
				Add(fields, "GLOBALTMPLID", r["GLOBALTMPLID"]);
				Add(fields, "OUTID", r["DOC_OUTID"]);
				Add(fields, "NUM", r["DOCNUM"]);
				Add(fields, "DOCDATE", r["DOCDATE"]);
				Add(fields, ZDocImpItem.UNIXML_SENDSTT, r.IsNull("SENDSTT") ? null : ((DocSendStt)Convert.ToInt32(r["SENDSTT"])).ToString());
				Add(fields, ZDocImpItem.UNIXML_FILENAME, r["FILENAME"]);
				using (ZDocumentImplData doc = Open(cardCode, true, false))
					doc.GetDocumentInstance().WriteXml((XmlElement)card.AppendChild(xml.CreateElement("DOCUMENT")));
			}
			using (var ms = new MemoryStream())
			{
				xml.Save(ms);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// The cards' headers as a dBase III table, a record each, its text in Windows-1251 (the new format) or DOS 866,
		/// with the document's file in the memo field DOCDATA (the memo file .DBT beside it, 512-byte blocks, the file's bytes
		/// as stored), zipped into a server temporary file named EDRPOU_DEPT_YYYYMMDD_GRPID (GRPID: the first card's code); its id.
		/// </summary>
		public List<Guid> ExportPortableDBF(List<long> cardCodes, long firmCode, long idUser, bool newFormat)
		{
			if (cardCodes.Count == 0)
				return new List<Guid>();
			(string Name, char Type, int Width)[] fields = { ("CHARCODE", 'C', 20), ("DOCNUM", 'C', 40), ("DOCDATE", 'D', 8), ("PEDRPOU", 'C', 12), ("PNAME", 'C', 254),
				("PERDATE", 'D', 8), ("PERTYPE", 'N', 5), ("SENDSTT", 'N', 5), ("DOCDATA", 'M', 10) };
			DataTable t = Db.Select("SELECT " + string.Join(", ", fields.Select(f => f.Name)) + " FROM CARD WHERE CODE = ANY(@p0) ORDER BY CODE", cardCodes.ToArray());
			Encoding enc = Encoding.GetEncoding(newFormat ? 1251 : 866);
			var dbf = new MemoryStream();
			var w = new BinaryWriter(dbf);
			var dbt = new MemoryStream();
			dbt.SetLength(512);
			string Memo(byte[] data)
			{
				long block = dbt.Length / 512;
				dbt.Position = dbt.Length;
				dbt.Write(data, 0, data.Length);
				dbt.Write(new byte[] { 0x1A, 0x1A }, 0, 2);
				dbt.SetLength((dbt.Length + 511) / 512 * 512);
				return block.ToString();
			}
			DateTime today = DateTime.Today;
			w.Write(new byte[] { 0x83, (byte)(today.Year - 1900), (byte)today.Month, (byte)today.Day });
			w.Write(t.Rows.Count);
			w.Write((short)(33 + 32 * fields.Length));
			w.Write((short)(1 + fields.Sum(f => f.Width)));
			w.Write(new byte[17]);
			w.Write(newFormat ? (byte)0xC9 : (byte)0x65);
			w.Write((short)0);
			foreach (var f in fields)
			{
				w.Write(Encoding.ASCII.GetBytes(f.Name.PadRight(11, '\0')));
				w.Write((byte)f.Type);
				w.Write(new byte[4]);
				w.Write((byte)f.Width);
				w.Write(new byte[15]);
			}
			w.Write((byte)0x0D);
			foreach (DataRow r in t.Rows)
			{
				w.Write((byte)' ');
				foreach (var f in fields)
				{
					string v = r.IsNull(f.Name) ? "" : f.Type == 'D' ? ((DateTime)r[f.Name]).ToString("yyyyMMdd") : f.Type == 'M' ? Memo((byte[])r[f.Name]) : r[f.Name].ToString();
					w.Write(enc.GetBytes((f.Type == 'N' || f.Type == 'M' ? v.PadLeft(f.Width) : v.PadRight(f.Width)).Substring(0, f.Width)));
				}
			}
			w.Write((byte)0x1A);
			dbt.Position = 0;
			dbt.Write(BitConverter.GetBytes((int)(dbt.Length / 512)), 0, 4);

			string edrpou, dept;
			DMFEnvironment.GetObject<IOrg>().GetEDRPOUAndDeptByCode(firmCode, out edrpou, out dept);
			string name = string.Join("_", edrpou, dept, today.ToString("yyyyMMdd"), cardCodes.Min());
			var progress = DMFEnvironment.GetObject<IProgress>();
			Guid id = progress.CreateTempFile(name + ".ZIP");
			var zip = new MemoryStream();
			using (var zs = new ZipOutputStream(zip))
			{
				zs.PutNextEntry(new ZipEntry(name + ".DBF"));
				dbf.WriteTo(zs);
				zs.PutNextEntry(new ZipEntry(name + ".DBT"));
				dbt.WriteTo(zs);
			}
			byte[] data = zip.ToArray();
			progress.WriteBufferToTempFile(id, data, data.Length);
			return new List<Guid> { id };
		}

		public void CloseServerStream(ServerStreamInfo stream)
		{
			if (stream != null)
				DMFEnvironment.GetObject<IProgress>().DeleteTempFile(stream.StreamID);
		}

		#endregion
	}
}
