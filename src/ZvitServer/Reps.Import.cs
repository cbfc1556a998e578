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
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	/// <summary>
	/// Documents from files of other formats: universal XML (/ZVIT/ORG/CARD with FIELDS and DOCUMENT rows), bank files to the
	/// tax service, packages of subscriptions; new and copied documents of a form.
	/// </summary>
	public partial class Reps
	{
		/// <summary>
		/// Imports each card of the universal XML. A card of a form that has an RTF template becomes a primary document on the
		/// template; another becomes a document of the tax format made of its header rows. A card of the organisation's own (not incoming)
		/// must carry its EDRPOU. A card whose DOCID the organisation
		/// already has is not imported again unless duplicates are allowed (<see cref="TypeImpDup.None"/>).
		/// </summary>
		public List<ZDocImpItem> ImportUNIXMLDoc(string filePath, byte[] buffer, Guid? id, long firmc, bool create, bool checkNakl, ZDocNaklImpInfo zNakl, long idUser, DocMoveType moveType, bool recalc, bool? setErpn, List<string> list_nakl, bool forceUpgrade, TypeImpDup typeDup, int id_dHub, long id_corr, bool eventSrvStatus = false, bool taxSrvStatus = false, string pfEdrpou = null, string xmlKvtRes = null, bool SpecOpWebFail = false, long? progressParam = null, string firmEDRPOU = null, string strPOSTREG_TOTALS_Exceeded_tolerance = null)
		{
			if (buffer == null && id.HasValue && id.Value != Guid.Empty)
				buffer = DMFEnvironment.GetObject<IProgress>().ReadTempFileStream(id.Value);
			string fileName = Path.GetFileName(filePath);
			XmlDocument xml = Declar(buffer);
			var cards = xml?.SelectNodes("/" + ZDocImpItem.UNIXML_ROOT + "/ORG/CARD").Cast<XmlElement>().ToList();
			if (cards == null || cards.Count == 0)
				return new List<ZDocImpItem> { Failed(new ZDocImpItem { pImpFilesFileName = fileName, pDocMoveType = moveType }, DocImpCancelled.InvalidSDoc, string.Format(DocRst.ImportErrNoElements, "/ZVIT/ORG/CARD")) };
			string tin = xml.SelectSingleNode("//EDRPOU")?.InnerText.Trim();
			var check = checkNakl ? NaklCheckDuplicateOptions.CheckStrict : NaklCheckDuplicateOptions.None;
			return cards.Select(c => ImportUniCard(fileName, c, tin, firmc, idUser, moveType, check, typeDup)).ToList();
		}

		private ZDocImpItem ImportUniCard(string fileName, XmlElement card, string tin, long firmCode, long idUser, DocMoveType moveType, NaklCheckDuplicateOptions check, TypeImpDup typeDup)
		{
			string Field(string name) => card.SelectSingleNode("FIELDS/" + name)?.InnerText.Trim();
			string charCode = Field("CHARCODE")?.ToUpperInvariant();
			XmlElement rows = card["DOCUMENT"];
			var item = new ZDocImpItem { pImpFilesFileName = fileName, pDocMoveType = moveType, pImpFilesCreateDate = DateTime.Now, pImpFilesFormCharCode = charCode };
			if (string.IsNullOrEmpty(charCode) || rows == null)
				return Failed(item, DocImpCancelled.InvalidSDoc, string.Format(DocRst.ImportErrNoElements, "CHARCODE, DOCUMENT"));
			string docId = Field("DOCID");
			if (!string.IsNullOrEmpty(docId) && typeDup != TypeImpDup.None)
			{
				long existing = GetDocumentById(docId, firmCode, moveType);
				if (existing > 0)
				{
					item.pExistingCardCode = existing;
					return Failed(item, DocImpCancelled.Dublicate, string.Format(DocRst.ImportErrDuplicate, docId));
				}
			}
			bool incoming = moveType == DocMoveType.Incoming || moveType == DocMoveType.Income || moveType == DocMoveType.Input || moveType == DocMoveType.InOutgoing
				|| moveType == DocMoveType.Notify;
			var tmpl = Db.Fill(new RTFTmplDS.RDTEMPLATEDataTable(), "SELECT * FROM RDTEMPLATE WHERE CHARCODE = @p0 ORDER BY CODE DESC LIMIT 1", charCode);
			if (tmpl.Count == 0 || tmpl[0].IsNull("RTFDOC"))
			{
				item = Import(fileName, DeclarFile(charCode, tin ?? FirmEdrpou(firmCode), rows), firmCode, idUser, moveType, check, null, !incoming);
				if (item.pImpFilesCardCode > 0 && !string.IsNullOrEmpty(docId))
					Db.Execute("UPDATE CARD SET DOCID = @p1 WHERE CODE = @p0", item.pImpFilesCardCode, docId);
				item.DocId = docId ?? item.DocId;
				item.pImpFilesCancelled = item.pImpFilesCardCode > 0 ? Imported(moveType) : item.pImpFilesCancelled;
				return item;
			}
			if (!incoming && tin != null && tin != FirmEdrpou(firmCode))
				return Failed(item, DocImpCancelled.FILE_WRONG_FIRM_CODE, string.Format(DocRst.ImportErrWrongFirm, tin));
			RTFDocument doc = RTFDocument.FromBinaryRTFString(Encoding.UTF8.GetString(tmpl[0].RTFDOC));
			doc.ReadXml(rows);
			// a card document has no form: the program takes form code 0 for one
			long formCode = 0;
			string name = Field("DOCNAME") ?? tmpl[0]["NAME"] as string ?? charCode;
			long cardCode = Db.NextId("CARD");
			docId = string.IsNullOrEmpty(docId) ? Guid.NewGuid().ToString() : docId;
			// where the template has no such field, the number, date and (received) partner come from the message's FIELDS and its ORG's EDRPOU
			string num = doc.FieldExists("NUM") ? doc.GetStringValue("NUM") : Field("NUM");
			DateTime? date = doc.FieldExists("DOCDATE") ? doc.GetValue("DOCDATE") as DateTime? : DateTime.TryParseExact(Field("DOCDATE"), "dd.MM.yyyy", null, System.Globalization.DateTimeStyles.None, out DateTime d) ? d : (DateTime?)null;
			string side = incoming ? "FIRM_" : "SIDE_", sfx = incoming ? "" : "_K";
			string Value(string f) => doc.FieldExists(f + sfx) ? doc.GetStringValue(f + sfx) : f == side + "EDRPOU" && incoming ? tin : null;
			Db.Execute("INSERT INTO CARD (CODE, FLAGS, INTRASH, PERDATE, PERTYPE, FORM, IDORG, MODUSER, CHARCODE, FORMNAME, DOCID, DOC_OUTID, SENDSTT, DOCSTATUS, FILENAME, DOCDATA, DOCNUM, DOCDATE, PEDRPOU, PNAME, PDEPT, CREATEDATE, MODDATE) " +
				"VALUES (@p0, 0, 0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p19, @p11, @p12, @p13, @p14, @p15, @p16, @p17, @p18, @p18)",
				cardCode, date ?? DateTime.Today, (int)EPeriodType.None, formCode, firmCode, idUser, charCode, name, docId, Field("OUTID"), (int)(incoming ? DocSendStt.Received : DocSendStt.Created),
				fileName, Encoding.UTF8.GetBytes(doc.ToBinaryString()), num, date, Value(side + "EDRPOU"), Value(side + "SHORTNAME") ?? Value(side + "NAME"), Value(side + "DEPT"), DateTime.Now,
				(int)(incoming ? DocStatus.NotSet : DocStatus.Imported));
			Db.Execute("INSERT INTO RDCARD (CODE, CARDCODE, CHARCODE, SDOCTYPE, ROUTE, ROUTEPOSITION, GUID, DOCDATE, NUM, OUTID, PARTCODE, PEDRPOU, PNAME, PDEPT) VALUES (@p0, @p0, @p1, @p2, @p3, 0, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)",
				cardCode, charCode, tmpl[0].IsNull("SDOCTYPE") ? null : tmpl[0]["SDOCTYPE"], (int)(incoming ? RTFDocRoute.Incoming : RTFDocRoute.Outgoing), Field("GLOBALTMPLID"),
				date, num, Field("OUTID"), tmpl[0].IsNull("PARTCODE") ? null : tmpl[0]["PARTCODE"], Value(side + "EDRPOU"), Value(side + "SHORTNAME") ?? Value(side + "NAME"), Value(side + "DEPT"));
			item.CreatedOperations = new List<long> { AddCardJournalOper(cardCode, fileName, OperFileType.Import, incoming ? DocSendStt.Received : DocSendStt.Created, null, null, operator_name: UserLogin(idUser)) };
			item.pImpFilesCardCode = cardCode;
			item.pImpFilesIdForm = formCode;
			item.pImpFilesDocName = name;
			item.pImpFilesPerDate = date ?? DateTime.Today;
			item.DocId = docId;
			item.DocDate = date;
			item.pImpFilesCancelled = Imported(moveType);
			return item;
		}

		/// <summary>The result of a card imported: FILE_IMPORT_OK for a file imported as it is (no move), None for a document received.</summary>
		private static DocImpCancelled Imported(DocMoveType moveType) => moveType == DocMoveType.None ? DocImpCancelled.FILE_IMPORT_OK : DocImpCancelled.None;

		private static string FirmEdrpou(long firmCode)
		{
			string edrpou, dept;
			DMFEnvironment.GetObject<IOrg>().GetEDRPOUAndDeptByCode(firmCode, out edrpou, out dept);
			return edrpou;
		}

		/// <summary>A file of the tax format for the form: the head (TIN, form code, subcode, version, period) and the given header rows as the body.</summary>
		private static byte[] DeclarFile(string charCode, string tin, XmlElement rows = null, DateTime? perDate = null, EPeriodType perType = EPeriodType.Month)
		{
			var xml = new XmlDocument();
			XmlElement root = xml.CreateElement("DECLAR"), head = xml.CreateElement("DECLARHEAD"), body = xml.CreateElement("DECLARBODY");
			xml.AppendChild(root);
			root.AppendChild(head);
			root.AppendChild(body);
			void Add(XmlElement parent, string name, string value) => parent.AppendChild(xml.CreateElement(name)).InnerText = value ?? "";
			DateTime period = perDate ?? DateTime.Today;
			Add(head, "TIN", tin);
			Add(head, "C_DOC", charCode.Substring(0, Math.Min(3, charCode.Length)));
			Add(head, "C_DOC_SUB", charCode.Length > 3 ? charCode.Substring(3, Math.Min(3, charCode.Length - 3)) : "");
			Add(head, "C_DOC_VER", charCode.Length > 6 ? charCode.Substring(6) : "");
			Add(head, "PERIOD_MONTH", period.Month.ToString());
			Add(head, "PERIOD_TYPE", ((int)perType + 1).ToString());
			Add(head, "PERIOD_YEAR", period.Year.ToString());
			if (rows != null)
				foreach (XmlElement row in rows.SelectNodes("ROW[@TAB='0' or not(@TAB)]"))
					Add(body, row.GetAttribute("NAME"), row.SelectSingleNode("VALUE")?.InnerText);
			using (var ms = new MemoryStream())
			{
				xml.Save(ms);
				return ms.ToArray();
			}
		}

		/// <summary>A bank's file to the tax service about the organisation's account, stored as the organisation's incoming document.</summary>
		public ZDocImpItem ImportNBU2GNAUDoc(string fileName, byte[] data, long firmCode, long idUser)
		{
			return Import(Path.GetFileName(fileName), data, firmCode, idUser, DocMoveType.Incoming, NaklCheckDuplicateOptions.None, null, false);
		}

		/// <summary>A form of the bank documents sent to the tax service (the bank group other than the banks' incoming one).</summary>
		public bool IsNBU2GNAUDoc(long cardCode)
		{
			string charCode = GetCHARCODEByFormCode(cardCode);
			return charCode.IsBankDoc() && !cardCode.IsNBU2GNAUBankInc();
		}

		/// <summary>Each document of the tax format in the package <paramref name="fileName"/> (its XML; DECLAR elements) as a document of the organisation, named <paramref name="dept"/> (the file's name).</summary>
		public List<ZDocImpItem> ImportUkrTeleComDoc(string fileName, long firmCode, long idUser, string edrpou, string dept)
		{
			var xml = new XmlDocument();
			xml.LoadXml(fileName);
			var items = new List<ZDocImpItem>();
			foreach (XmlElement declar in xml.SelectNodes("//DECLAR"))
			{
				var one = new XmlDocument();
				one.AppendChild(one.ImportNode(declar, true));
				ZDocImpItem item = Import(dept, Encoding.UTF8.GetBytes(one.OuterXml), firmCode, idUser, DocMoveType.Incoming, NaklCheckDuplicateOptions.None, null);
				// a refused form's reason is its ErrorList, which the journal entry prints after the protocol
				item.pImpProtocol = string.Format(DocRst.ImportMess2, item.pImpFilesFormCharCode) + (item.pImpFilesCardCode <= 0 ? "" : Environment.NewLine +
					string.Format(DocRst.ImportMess2_2, item.pImpFilesDocName) + Environment.NewLine + string.Format(DocRst.ImportMess3, PeriodInfo.GetPeriodAnsiName(item.pImpFilesPerDate, (EPeriodType)item.pImpFilesPerType, true)));
				items.Add(item);
			}
			if (items.Count == 0)
				throw new InvalidDataException(string.Format(DocRst.ImportErrNoElements, "PAKAGE_SUBS/DECLAR"));
			return items;
		}

		/// <summary>A new empty document of the form for the organisation's period, in the state the sender signs and sends (DocWrFl); its card code.</summary>
		public long CreateDocument(DocCrtParam param)
		{
			string charCode = GetCHARCODEByFormCode(param.FormCode);
			if (string.IsNullOrEmpty(charCode))
				throw new ArgumentException("No form with the code " + param.FormCode);
			ZDocImpItem item = Import(charCode + ".XML", DeclarFile(charCode, param.OrgEDRPOU ?? FirmEdrpou(param.IDOrg), null, param.PerDate, param.PerType),
				param.IDOrg, param.CrtUserId, param.MoveType, NaklCheckDuplicateOptions.None, param.PerType);
			if (item.pImpFilesCardCode <= 0)
				throw new InvalidOperationException(string.Join("; ", item.ErrorList));
			Db.Execute("UPDATE CARD SET FILENAME = NULL, SENDSTT = @p1, DOCSTATUS = 0 WHERE CODE = @p0", item.pImpFilesCardCode, (int)DocSendStt.DocWrFl);
			return item.pImpFilesCardCode;
		}

		/// <summary>The latest form of the group (the first six characters of the char code).</summary>
		public long GetFormCodeByGrpCode(string grpCode, bool withHidden, bool onlyActual, DateTime date)
		{
			return Db.Scalar<long>("SELECT CODE FROM FORMS WHERE UPPER(SUBSTRING(CHARCODE, 1, 6)) = UPPER(@p0) ORDER BY CHARCODE DESC, CODE DESC LIMIT 1", grpCode);
		}

		/// <summary>A copy of the document (card, primary document's card, file) for the period given; the copy opened.</summary>
		public ZDocumentImplData CopyAllDocuments(ZDocumentImplData docData, string docName, DateTime date, EPeriodType periodType, int idUser)
		{
			long src = docData.FCardCode, copy = Db.NextId("CARD");
			Db.Execute("INSERT INTO CARD (CODE, FLAGS, INTRASH, PERDATE, PERTYPE, FORM, IDORG, MODUSER, CHARCODE, FORMNAME, DOCID, SENDSTT, DOCSTATUS, DOCDATA, DOCNUM, DOCDATE, PEDRPOU, PNAME, PDEPT, IDPARENT, CREATEDATE, MODDATE) " +
				"SELECT @p1, FLAGS, 0, @p2, @p3, FORM, IDORG, @p4, CHARCODE, COALESCE(@p5, FORMNAME), @p6, @p7, 0, DOCDATA, DOCNUM, DOCDATE, PEDRPOU, PNAME, PDEPT, CODE, @p8, @p8 FROM CARD WHERE CODE = @p0",
				src, copy, date, (int)periodType, idUser, docName, Guid.NewGuid().ToString(), (int)DocSendStt.Created, DateTime.Now);
			Db.Execute("INSERT INTO RDCARD (CODE, CARDCODE, CHARCODE, SDOCTYPE, ROUTE, ROUTEPOSITION, GUID, DOCDATE, NUM, PARTCODE, PNAME, PEDRPOU, PDEPT, DATA) " +
				"SELECT @p1, @p1, CHARCODE, SDOCTYPE, ROUTE, 0, GUID, DOCDATE, NUM, PARTCODE, PNAME, PEDRPOU, PDEPT, DATA FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1", src, copy);
			AddCardJournalOper(copy, null, OperFileType.Document, DocSendStt.Created, null, null, operator_name: UserLogin(idUser));
			ZDocumentImplData result = Open(copy, true, true);
			result.IsNew = true;
			return result;
		}
	}
}
