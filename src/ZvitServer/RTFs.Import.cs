using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DMF.Config;
using DMF.Document;
using ZvitData;
using ZvitInterface;
using ZvitInterface.CustomImport;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;

namespace ZvitServer
{
	/// <summary>
	/// Primary documents made on the organisation's templates: new ones, received ones and those filled from an
	/// ERP's file.
	/// </summary>
	public partial class RTFs
	{
		/// <summary>Templates keep their text in code page 1251, as the readers of RDTEMPLATE.RTFDOC decode it.</summary>
		private static readonly Encoding TmplEncoding = Encoding.GetEncoding(1251);

		/// <summary>The parts a document is filed under; the other bits of <see cref="RTFDocPart"/> are creation options.</summary>
		private const RTFDocPart Parts = RTFDocPart.BankStatement | RTFDocPart.Bookkeeping | RTFDocPart.Part01 | RTFDocPart.SheetsByAppendixes_Appendix;

		/// <summary>
		/// A new document of the template <see cref="RTFDocCrtParam.CharCode"/> holding the values of the ERP's XML
		/// (an element without child elements gives the template's field of its name); null when there is no such
		/// template or the file fills none of its fields.
		/// </summary>
		public ZDocumentImplData Import_Optima(Guid streamId, RTFDocCrtParam param)
		{
			return FromXml(ReadXml(DMFEnvironment.GetObject<IProgress>().ReadTempFileStream(streamId)), param.CharCode, param, null, out _);
		}

		/// <summary>
		/// A document filled from a file made on a Winner template: the template is the one named by the file's
		/// CHARCODE (an attribute of the root, or an element), else by its root element's name.
		/// </summary>
		public bool Import_Winner(Guid streamId, RTFDocCrtParam param, out string message)
		{
			XmlDocument xml = ReadXml(DMFEnvironment.GetObject<IProgress>().ReadTempFileStream(streamId));
			XmlElement root = xml.DocumentElement;
			string charCode = root.GetAttribute("CHARCODE");
			if (charCode == "")
				charCode = root.SelectSingleNode("//CHARCODE")?.InnerText.Trim() ?? root.LocalName;
			ZDocumentImplData doc = FromXml(xml, charCode, param, null, out message);
			return doc != null;
		}

		public bool ImportCommonItem(ICustomImportedItem item, RTFDocCrtParam param, bool isLocal, CustomImportType importType, ref string message)
		{
			bool ok = ImportCommonItem(item, param, isLocal, importType, out string msg, null);
			message = msg;
			return ok;
		}

		/// <summary>
		/// A document filled from an ERP's file (a server-side temporary stream, or the file itself) on the template
		/// <see cref="RTFDocCrtParam.CharCode"/>, else on the one registered under the import type's name; the
		/// extra values are set on the document after the file's.
		/// </summary>
		public bool ImportCommonItem(ICustomImportedItem item, RTFDocCrtParam param, bool isLocal, CustomImportType importType, out string message, List<KeyValuePair<string, string>> values)
		{
			byte[] data = item.ImportedGuid != Guid.Empty ? DMFEnvironment.GetObject<IProgress>().ReadTempFileStream(item.ImportedGuid)
				: File.ReadAllBytes(string.IsNullOrEmpty(item.TmpFileName) ? item.OriginalFileName : item.TmpFileName);
			XmlDocument xml;
			try
			{
				xml = ReadXml(data);
			}
			catch (XmlException ex)
			{
				message = Path.GetFileName(item.OriginalFileName) + ": " + ex.Message;
				return false;
			}
			ZDocumentImplData doc = FromXml(xml, string.IsNullOrEmpty(param.CharCode) ? importType.ToString() : param.CharCode, param, values, out message);
			message = Path.GetFileName(item.OriginalFileName) + ": " + message;
			return doc != null;
		}

		private static XmlDocument ReadXml(byte[] data)
		{
			var xml = new XmlDocument();
			using (var ms = new MemoryStream(data))
				xml.Load(ms);
			return xml;
		}

		/// <summary>The document of the template filled from the XML and stored; null (with the reason) when there is no template or nothing to fill.</summary>
		private static ZDocumentImplData FromXml(XmlDocument xml, string charCode, RTFDocCrtParam param, List<KeyValuePair<string, string>> values, out string message)
		{
			DataRow tmpl = FindTemplate(charCode, param.Guid, param.GlobalEdrpou ?? param.OrgEDRPOU);
			if (tmpl == null)
			{
				message = "Не знайдено шаблон " + charCode;
				return null;
			}
			RTFDocument doc = TemplateDocument(tmpl);
			int filled = 0;
			foreach (XmlElement el in xml.SelectNodes("//*").Cast<XmlElement>().Where(e => !e.HasChildNodes || e.ChildNodes.Cast<XmlNode>().All(n => n is XmlText))
				.GroupBy(e => e.LocalName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
				filled += SetField(doc, el.LocalName, el.InnerText);
			foreach (KeyValuePair<string, string> v in values ?? new List<KeyValuePair<string, string>>())
				filled += SetField(doc, v.Key, v.Value);
			if (filled == 0)
			{
				message = "Файл не заповнює жодного поля шаблону " + charCode;
				return null;
			}
			ZDocumentImplData result = StoreCard(doc, param, tmpl, RTFDocRoute.Outgoing, Part(param), null, DocStatus.Imported);
			message = ObjHelper.GetRTFs.GetDocName(result.FCardCode);
			return result;
		}

		private static int SetField(RTFDocument doc, string name, string value)
		{
			string field = doc.Properties.Select(p => p.Name).FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
			if (field == null)
				return 0;
			doc.SetValue(field, value);
			return 1;
		}

		/// <summary>
		/// The template of the GUID when given and known, else the newest of the code, the owner's first
		/// (null when none holds a text).
		/// </summary>
		private static DataRow FindTemplate(string charCode, string guid, string ownerEdrpou)
		{
			DataTable t = Db.Select("SELECT * FROM RDTEMPLATE WHERE RTFDOC IS NOT NULL AND ((@p1::VARCHAR IS NOT NULL AND UPPER(GUID) = UPPER(@p1)) OR UPPER(CHARCODE) = UPPER(@p0)) " +
				"ORDER BY CASE WHEN UPPER(GUID) = UPPER(@p1) THEN 0 ELSE 1 END, CASE WHEN OWNEREDRPOU = @p2 THEN 0 ELSE 1 END, CODE DESC LIMIT 1",
				charCode ?? "", string.IsNullOrEmpty(guid) ? null : guid, ownerEdrpou);
			return t.Rows.Count > 0 ? t.Rows[0] : null;
		}

		/// <summary>The document part of the parameters; null when none is given.</summary>
		private static int? Part(RTFDocCrtParam param) => (param._RtfDocPart & Parts) == 0 ? (int?)null : (int)(param._RtfDocPart & Parts);

		private static RTFDocument TemplateDocument(DataRow tmpl) => RTFDocument.FromBinaryRTFString(TmplEncoding.GetString((byte[])tmpl["RTFDOC"]));

		/// <summary>
		/// Stores the document as a card of the organisation (CARD, and its RDCARD with the template's text
		/// packed, and the part given, else the template's, else none), journals its creation and gives it back as the program opens it.
		/// </summary>
		private static ZDocumentImplData StoreCard(RTFDocument doc, RTFDocCrtParam param, DataRow tmpl, RTFDocRoute route, int? partCode, int? sDocType, DocStatus status = DocStatus.NotSet)
		{
			string charCode = (tmpl["CHARCODE"] as string ?? doc.Report.CharCode ?? "").ToUpperInvariant();
			string name = tmpl["NAME"] as string ?? doc.Name ?? charCode;
			// a card document has no form: the program takes form code 0 for one
			long formCode = 0;
			long card = Db.NextId("CARD");
			string docId = Guid.NewGuid().ToString();
			DateTime perDate = param.PerDate == default ? DateTime.Today : param.PerDate;
			string num = doc.GetStringValue("NUM");
			DateTime? date = doc.GetDateValue("DOCDATE");
			Db.Execute("INSERT INTO CARD (CODE, FLAGS, INTRASH, PERDATE, PERTYPE, FORM, IDORG, MODUSER, CHARCODE, FORMNAME, DOCID, SENDSTT, DOCSTATUS, DOCDATA, CREATEDATE, MODDATE, DOCNUM, DOCDATE) " +
				"VALUES (@p0, 0, 0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, 0, @p13, @p9, @p10, @p10, @p11, @p12)",
				card, perDate, (int)EPeriodType.None, formCode, param.IDOrg, param.CrtUserId, charCode, name, docId, Encoding.UTF8.GetBytes(doc.ToBinaryString()), DateTime.Now, num, date, (int)status);
			byte[] text = tmpl.Table.Columns.Contains("RTFDOC") && !tmpl.IsNull("RTFDOC") ? (byte[])tmpl["RTFDOC"] : TmplEncoding.GetBytes(doc.ToBinaryString());
			string tmplGuid = tmpl.Table.Columns.Contains("GUID") ? tmpl["GUID"] as string : null;
			Db.Execute("INSERT INTO RDCARD (CODE, CARDCODE, CHARCODE, SDOCTYPE, ROUTE, ROUTEPOSITION, GUID, PARTCODE, DATA, NUM, DOCDATE) VALUES (@p0, @p0, @p1, @p2, @p3, 0, @p4, @p5, @p6, @p7, @p8)",
				card, charCode, sDocType ?? (tmpl.Table.Columns.Contains("SDOCTYPE") && !tmpl.IsNull("SDOCTYPE") ? tmpl["SDOCTYPE"] : null), (int)route, tmplGuid ?? param.Guid,
				(object)partCode ?? (tmpl.Table.Columns.Contains("PARTCODE") && !tmpl.IsNull("PARTCODE") ? tmpl["PARTCODE"] : null), ZipPacker.PackRawLZMA(text), num, date);
			ObjHelper.GetReps.AddCardJournalOper(card, null, OperFileType.Import, DocSendStt.Created, null, null, operator_name: Db.Scalar<string>("SELECT NAME FROM USERS WHERE CODE = @p0", (int)param.CrtUserId));
			var ds = new RTFTmplDS();
			Db.Fill(ds.RDCARD, "SELECT * FROM RDCARD WHERE CARDCODE = @p0", card);
			return new ZDocumentImplData(doc)
			{
				FCardCode = card,
				FCardData = ObjHelper.GetReps.GetCardData(card, false)[0],
				FormCode = formCode,
				InitIdOrg = param.IDOrg,
				FDocumentName = name,
				IsNew = true,
				FTmpl = new ZRTFTemplateImplData { CardCode = card, CharCode = charCode, DocName = name, GUID = tmplGuid ?? param.Guid, Route = route, RtfDocTmpl = doc, TmplDS = ds }
			};
		}

		/// <summary>A new document on the template of the parameters; 0 when there is no such template. Blocking opens it for the user.</summary>
		public long CreateRTFDocument(RTFDocCrtParam param, bool withBlocking)
		{
			DataRow tmpl = FindTemplate(param.CharCode, param.Guid, param.GlobalEdrpou ?? param.OrgEDRPOU);
			if (tmpl == null)
				return 0;
			long card = StoreCard(TemplateDocument(tmpl), param, tmpl, RTFDocRoute.Outgoing, Part(param), null).FCardCode;
			if (withBlocking)
				Db.Execute("UPDATE CARD SET OPENEDBY = (SELECT NAME FROM USERS WHERE CODE = @p1) WHERE CODE = @p0", card, (int)param.CrtUserId);
			return card;
		}

		/// <summary>
		/// A temporary protocol of the document's operations on the protocol template (setting DocProtocolTemplate,
		/// PROTOCOL by default): its fields DOCTITLE, CHARCODE and OPERATIONS get the document's title, form code and
		/// journal. 0 with the reason when there is no such template.
		/// </summary>
		public long CreateDocProtocol(RTFDocCrtParam param, long cardCode, string charCode, string docTitle, ref string errorMsg)
		{
			string protoCode = Settings.Get("DocProtocolTemplate", "PROTOCOL", param.IDOrg);
			DataRow tmpl = FindTemplate(protoCode, null, param.OrgEDRPOU);
			if (tmpl == null)
			{
				errorMsg = "Не знайдено шаблон протоколу " + protoCode;
				return 0;
			}
			RTFDocument doc = TemplateDocument(tmpl);
			var ops = new StringBuilder();
			foreach (DocJournalDS.CARDJOURNALOPERRow op in ObjHelper.GetReps.GetCardJournalWithoutDataLite(cardCode))
				ops.AppendLine((op.IsOPERDATENull() ? "" : op.OPERDATE.ToString("dd.MM.yyyy HH:mm:ss")) + "  " + (DocSendStt)(op.IsOPERTYPENull() ? 0 : op.OPERTYPE) + "  " + (op["FILENAME"] as string) + "  " + (op.IsNOTESNull() ? "" : op.NOTES));
			SetField(doc, "DOCTITLE", docTitle);
			SetField(doc, "CHARCODE", charCode);
			SetField(doc, "OPERATIONS", ops.ToString());
			return StoreCard(doc, param, tmpl, RTFDocRoute.Internal, Part(param), null).FCardCode;
		}

		/// <summary>
		/// Stores a received document, the sender's template text with the values of the ROW elements of
		/// <paramref name="document"/> (its DATA under a DOCUMENT root); the route is incoming until the caller sets it.
		/// </summary>
		public ZDocumentImplData ImportRTFDocument(RTFDocCrtParam param, string template, string document, string docName, int partCode, short sDocType, short pctType, bool templateNew, string grpId)
		{
			RTFDocument doc = RTFDocument.FromBinaryRTFString(template);
			if (!string.IsNullOrEmpty(document))
			{
				var rows = new XmlDocument();
				rows.LoadXml(document);
				doc.ReadXml(rows.DocumentElement);
			}
			var tmpl = new DataTable();
			tmpl.Columns.Add("CHARCODE", typeof(string));
			tmpl.Columns.Add("NAME", typeof(string));
			tmpl.Columns.Add("RTFDOC", typeof(byte[]));
			tmpl.Rows.Add(string.IsNullOrEmpty(param.CharCode) ? null : param.CharCode, string.IsNullOrEmpty(docName) ? null : docName,
				string.IsNullOrEmpty(template) ? null : TmplEncoding.GetBytes(template));
			return StoreCard(doc, param, tmpl.Rows[0], RTFDocRoute.Incoming, partCode, sDocType >= 0 ? sDocType : (int?)null);
		}
	}
}
