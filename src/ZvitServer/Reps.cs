/*
 * Reps stores and reads documents as CARD rows, with their forms and their journal of operations.
 * Import parses a DECLAR XML file and checks its TIN against the organisation. It then builds the
 * form's char code and the period and, for a tax invoice, looks for a duplicate card. The
 * duplicate check and the CARD insert run under a per-organisation lock, and a journal entry
 * follows. Single card columns are read through Fields and written through SetCard. The journal
 * methods insert entries and read them back through Journal. Every query goes through the static
 * Db.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// Documents (CARD), their forms (FORMS) and their journal of operations (CARDJOURNALOPER).
	/// </summary>
	public partial class Reps : IReps
	{
		/// <summary>
		/// Read from StartupConnect on each access, so every query in every part of Reps uses
		/// whatever keeper is current there.
		/// </summary>
		private static SQLKeeper Db => StartupConnect.Db;

		/// <summary>
		/// The columns GetCardData selects, all through the alias C; the stored document (DOCDATA)
		/// and the send and sign states are not among them.
		/// </summary>
		private const string CardColumns = "C.CODE, C.FLAGS, C.INTRASH, C.INTRASHDATE, C.PERDATE, C.PERTYPE, C.FORM, C.IDORG, C.MODUSER, C.DOC_OUTID, C.CHARCODE, C.FORMNAME, C.DOCID";

		#region Import

		public ZDocImpItem ImportXMLDoc(string filePath, byte[] buffer, Guid id, long firmc, bool create, bool checkNakl, ZDocNaklImpInfo zNakl, long idUser, DocMoveType moveType, long? id_corr, bool isBackGround = false, bool recalc = false, long id_dHub = 0, bool ignoreUpdSysFld = false, bool good_code_to_check = false, bool simpleXmlValidation = false, bool createOnlyValid = false, string xmlKvtRes = null, bool? setErpn = null, NaklCheckDuplicateOptions checkDuplicates = default, bool forceNakl = false, EPeriodType? forcePeriodPrecision = null, bool specOpWebFail = false, string postreg_totals_exceeded_tolerance = null, bool docFromDpaQry = false)
		{
			// A remote caller hands the file over through a server-side temporary file.
			if (buffer == null && id != Guid.Empty)
				buffer = DMFEnvironment.GetObject<IProgress>().ReadTempFileStream(id);
			// Only the bare file name is kept. With checkNakl, a None option is raised to
			// CheckStrict: checkNakl true and None gives CheckStrict, while checkNakl false passes
			// the option as given, so None stays None and no duplicate check runs.
			return Import(Path.GetFileName(filePath), buffer, firmc, idUser, moveType, checkNakl ? (checkDuplicates == NaklCheckDuplicateOptions.None ? NaklCheckDuplicateOptions.CheckStrict : checkDuplicates) : checkDuplicates, forcePeriodPrecision);
		}

		public ZDocImpItem ImportXMLDoc(string fileName, byte[] buffer, long firmc, bool create, bool checkNakl, ZDocNaklImpInfo zNakl, long UserId, DocMoveType moveType = default, bool isBackground = false, bool recalc = false, long id_dHub = 0, bool ignoreUpdSysFld = false, bool good_code_to_check = false, bool simpleXmlValidation = false, string grpId = null, NaklCheckDuplicateOptions checkDuplicates = default, bool forceNakl = false, EPeriodType? forcePeriodPrecision = null, bool specOpWebFail = false, NaklPacketData packet = null, bool docFromDpaQry = false)
		{
			// A counterparty's document comes with the parties its message named: the sender's code on the partner's side.
			string partner = packet?.ProvidedFields.FirstOrDefault(f => f.MoveType == NaklMoveType.FirmDept && f.Name == "FIRM_EDRPOU")?.Value as string;
			// A packet naming the sender's FIRM_EDRPOU makes this an incoming document of that
			// partner: ownOnly is false and the TIN must equal the partner code.
			if (!string.IsNullOrEmpty(partner))
				return Import(Path.GetFileName(fileName), buffer, firmc, UserId, DocMoveType.Incoming, checkNakl && checkDuplicates == NaklCheckDuplicateOptions.None ? NaklCheckDuplicateOptions.CheckStrict : checkDuplicates, forcePeriodPrecision, false, partner);
			// With Guid.Empty the other overload reads no temporary file and uses the buffer as
			// given.
			return ImportXMLDoc(fileName, buffer, Guid.Empty, firmc, create, checkNakl, zNakl, UserId, moveType, null, isBackground, recalc, id_dHub, ignoreUpdSysFld, good_code_to_check, simpleXmlValidation, false, null, null, checkDuplicates, forceNakl, forcePeriodPrecision, specOpWebFail);
		}

		/// <summary>
		/// Stores a document of the tax format (DECLAR: DECLARHEAD with TIN, C_DOC, C_DOC_SUB, C_DOC_VER,
		/// PERIOD_*; DECLARBODY with the form's fields) as a card of the organisation, with its form, number,
		/// date, partner and period. A document of another organisation is refused; a tax invoice already
		/// stored (same form group, number, date and partner) is reported as a duplicate when asked to check.
		/// A document about the organisation from another (<paramref name="ownOnly"/> false) is taken whatever its TIN;
		/// a <paramref name="partner"/>'s own document (its TIN) is stored with the partner as the card's counterparty.
		/// The organisation's own document (<paramref name="ownOnly"/>) takes the imported state.
		/// </summary>
		private ZDocImpItem Import(string fileName, byte[] data, long firmCode, long idUser, DocMoveType moveType, NaklCheckDuplicateOptions checkDuplicates, EPeriodType? forcePeriod, bool ownOnly = true, string partner = null)
		{
			// The result item is filled in as the steps go, so even a failed import reports the
			// file name, move type and time.
			var item = new ZDocImpItem { pImpFilesFileName = fileName, pDocMoveType = moveType, pImpFilesCreateDate = DateTime.Now };
			var xml = new XmlDocument();
			try
			{
				// A null buffer becomes an empty stream, whose load fails and is reported like any
				// other XML that cannot be read.
				using (var ms = new MemoryStream(data ?? new byte[0]))
					xml.Load(ms);
			}
			catch (XmlException ex)
			{
				// Only XmlException is turned into a failed item; any other exception reaches the
				// caller.
				return Failed(item, DocImpCancelled.AnotherError, string.Format(DocRst.ImportErrNotXml, ex.Message));
			}
			// Both elements must sit directly under the DECLAR root; either one missing refuses
			// the file as an invalid document.
			XmlElement head = xml.SelectSingleNode("/DECLAR/DECLARHEAD") as XmlElement, body = xml.SelectSingleNode("/DECLAR/DECLARBODY") as XmlElement;
			if (head == null || body == null)
				return Failed(item, DocImpCancelled.InvalidSDoc, string.Format(DocRst.ImportErrNoElements, "DECLAR/DECLARHEAD, DECLAR/DECLARBODY"));
			// Each helper gives the trimmed text of the first child of that name, or null when
			// there is none.
			string Head(string name) => head[name]?.InnerText.Trim();
			string Body(string name) => body[name]?.InnerText.Trim();

			// The char code is C_DOC, then C_DOC_SUB padded to 3 digits, then C_DOC_VER padded to
			// 2, upper-cased: "J12", "10" and "1" give "J1201001".
			string charCode = (Head("C_DOC") + (Head("C_DOC_SUB") ?? "").PadLeft(3, '0') + (Head("C_DOC_VER") ?? "").PadLeft(2, '0')).ToUpperInvariant();
			item.pImpFilesFormCharCode = charCode;
			string edrpou;
			string orgDept;
			DMFEnvironment.GetObject<IOrg>().GetEDRPOUAndDeptByCode(firmCode, out edrpou, out orgDept);
			string tin = Head("TIN") ?? Body("HTINSEL");
			// && binds tighter than ||. Own import refuses a file whose TIN differs from the
			// organisation's code, or any file when that code is null. A partner import refuses a
			// TIN other than the partner's. With ownOnly false and no partner, any TIN passes.
			if (ownOnly && (edrpou == null || tin != edrpou) || partner != null && tin != partner)
				return Failed(item, DocImpCancelled.FILE_WRONG_FIRM_CODE, string.Format(DocRst.ImportErrWrongFirm, tin));

			// Whether the char code is an invoice form decides which body and head fields give the
			// number, date and partner.
			bool nakl = charCode.IsNaklForm();
			string docNum = nakl ? Body("HNUM") : Head("C_DOC_CNT");
			DateTime? docDate = ParseDate(nakl ? Body("HFILL") : Head("D_FILL"));
			// A given partner code wins. Otherwise an invoice takes the buyer's HTINBUY, else
			// HKBUY, and any other document has no partner.
			string pEdrpou = partner ?? (nakl ? Body("HTINBUY") ?? Body("HKBUY") : null);
			// In a partner's invoice the partner is the seller, so its seller name is taken; in an
			// own invoice, the buyer's name.
			string pName = nakl ? Body(partner != null ? "HNAMESEL" : "HNAMEBUY") : null;
			int year, month, perType;
			// PERIOD_TYPE 1 to 5 maps to enum values 0 to 4, so "3" gives (EPeriodType)2. A
			// missing or out-of-range value gives Month, and forcePeriod overrides both.
			EPeriodType period = forcePeriod ?? (int.TryParse(Head("PERIOD_TYPE"), out perType) && perType >= 1 && perType <= 5 ? (EPeriodType)(perType - 1) : EPeriodType.Month);
			// The period is the first day of PERIOD_MONTH in PERIOD_YEAR. If either does not
			// parse, or the month is outside 1 to 12, the document date is used instead, and today
			// when that is missing too.
			DateTime perDate = int.TryParse(Head("PERIOD_YEAR"), out year) && int.TryParse(Head("PERIOD_MONTH"), out month) && month >= 1 && month <= 12
				? new DateTime(year, month, 1) : (docDate ?? DateTime.Today);

			// An unknown char code is registered as a new form here, before the organisation's
			// lock is taken.
			long formCode = FormCode(charCode, true);
			item.pImpFilesIdForm = formCode;
			item.pImpFilesDocName = FormName(formCode);
			item.pImpFilesPerDate = perDate;
			item.pImpFilesPerType = (int)period;
			item.DocDate = docDate;

			// Held to the end of the method, so the duplicate lookup and the insert below form one
			// step for this organisation within this process.
			using var step = new OneStep(firmCode);
			// Only tax invoices are checked, and only when the option is neither None nor NoCheck.
			if (nakl && checkDuplicates != NaklCheckDuplicateOptions.None && checkDuplicates != NaklCheckDuplicateOptions.NoCheck)
			{
				// SQL SUBSTRING is 1-based and C# Substring 0-based, so both take the 2nd to 6th
				// characters: "J1201001" gives "12010". Trashed cards are ignored, and a missing
				// partner is compared as an empty string.
				long existing = Db.Scalar<long>("SELECT MIN(CODE) FROM CARD WHERE IDORG = @p0 AND SUBSTRING(CHARCODE, 2, 5) = @p1 AND DOCNUM = @p2 AND DOCDATE = @p3 AND COALESCE(PEDRPOU, '') = @p4 AND COALESCE(INTRASH, 0) = 0",
					firmCode, charCode.Substring(1, 5), docNum, docDate, pEdrpou ?? "");
				if (existing > 0)
				{
					item.pExistingCardCode = existing;
					// The item carries the card already stored, so the caller can point to it.
					return Failed(item, DocImpCancelled.Dublicate, string.Format(DocRst.ImportErrDuplicate, string.Format("{0} № {1}", item.pImpFilesDocName, docNum)));
				}
			}

			long cardCode = Db.NextId("CARD");
			string docId = Guid.NewGuid().ToString();
			// DOCSTATUS is bound to @p17, the last argument: Imported for the organisation's own
			// file, NotSet otherwise. CREATEDATE and MODDATE share @p16, and the raw file bytes go
			// to DOCDATA.
			Db.Execute("INSERT INTO CARD (CODE, FLAGS, INTRASH, PERDATE, PERTYPE, FORM, IDORG, MODUSER, CHARCODE, FORMNAME, DOCID, SENDSTT, DOCSTATUS, FILENAME, DOCDATA, DOCNUM, DOCDATE, PEDRPOU, PNAME, CREATEDATE, MODDATE) " +
				"VALUES (@p0, 0, 0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p17, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p16)",
				cardCode, perDate, (int)period, formCode, firmCode, idUser, charCode, item.pImpFilesDocName, docId, (int)DocSendStt.None, fileName, data, docNum, docDate, pEdrpou, pName, DateTime.Now,
				(int)(ownOnly ? DocStatus.Imported : DocStatus.NotSet));
			// The import is journaled as Created with the login of the importing user, and that
			// entry's code is returned with the item.
			item.CreatedOperations = new List<long> { AddCardJournalOper(cardCode, fileName, OperFileType.Import, DocSendStt.Created, null, null, operator_name: UserLogin(idUser)) };
			item.pImpFilesCardCode = cardCode;
			item.DocId = docId;
			item.pImpFilesCancelled = DocImpCancelled.FILE_IMPORT_OK;
			return item;
		}

		/// <summary>
		/// Marks the item as failed and records the reason and the message. It returns the same
		/// item, so a caller can return it directly.
		/// </summary>
		private static ZDocImpItem Failed(ZDocImpItem item, DocImpCancelled why, string error)
		{
			item.pImpFilesCancelled = why;
			item.pImpFilesIsError = 1;
			if (error != null)
				item.ErrorList.Add(error);
			return item;
		}

		private static DateTime? ParseDate(string text)
		{
			DateTime date;
			// Tries the three layouts in order; a null, empty or unmatched text gives null, not an
			// exception.
			return DateTime.TryParseExact(text, new[] { "ddMMyyyy", "dd.MM.yyyy", "yyyy-MM-dd" }, null, System.Globalization.DateTimeStyles.None, out date) ? date : (DateTime?)null;
		}

		private static string UserLogin(long idUser)
		{
			// USERS codes are compared as int, so the long is narrowed before the query.
			return Db.Scalar<string>("SELECT NAME FROM USERS WHERE CODE = @p0", (int)idUser);
		}

		/// <summary>The form's code in the forms reference book; a form not there yet is registered when asked.</summary>
		private static long FormCode(string charCode, bool register)
		{
			// A single lock key "FORMS" serialises every lookup, so two imports of the same new
			// char code cannot both insert it.
			using var step = new OneStep("FORMS");
			long code = Db.Scalar<long>("SELECT CODE FROM FORMS WHERE CHARCODE = @p0", charCode);
			if (code == 0 && register)
			{
				code = Db.NextId("FORMS");
				// A new form gets its char code as its name, and FormName returns that code until
				// the form is renamed.
				Db.Execute("INSERT INTO FORMS (CODE, CHARCODE, NAME) VALUES (@p0, @p1, @p1)", code, charCode);
			}
			return code;
		}

		/// <summary>Holds the lock of a key (an organisation's code, a table's name) until disposed, so that a check and the insert it guards are one step across threads.</summary>
		private sealed class OneStep : IDisposable
		{
			/// <summary>
			/// One lock object per distinct key, kept for the life of the process. Boxed
			/// organisation codes compare by value, so equal codes share a lock.
			/// </summary>
			private static readonly ConcurrentDictionary<object, object> Locks = new ConcurrentDictionary<object, object>();
			private readonly object _Lock;

			public OneStep(object key)
			{
				// GetOrAdd gives the same object for equal keys, so all threads wait on one
				// monitor.
				_Lock = Locks.GetOrAdd(key, k => new object());
				Monitor.Enter(_Lock);
			}

			/// <summary>
			/// Monitor.Exit must run on the thread that entered, so an instance is meant for a
			/// using block on one thread.
			/// </summary>
			public void Dispose() => Monitor.Exit(_Lock);
		}

		private static string FormName(long formCode)
		{
			return Db.Scalar<string>("SELECT NAME FROM FORMS WHERE CODE = @p0", formCode);
		}

		#endregion

		#region Cards

		public long GetCardCodeByFileName(string fileName)
		{
			// The path is stripped and the name compared case-insensitively; the newest matching
			// card, the highest code, is returned.
			return Db.Scalar<long>("SELECT MAX(CODE) FROM CARD WHERE UPPER(FILENAME) = UPPER(@p0)", Path.GetFileName(fileName));
		}

		public long GetCardCodeByRegNum(string regNum, string charCode)
		{
			// A null char code matches a card of any form.
			return Db.Scalar<long>("SELECT MAX(CODE) FROM CARD WHERE REGNUM = @p0 AND (@p1::VARCHAR IS NULL OR CHARCODE = @p1)", regNum, charCode);
		}

		public long GetCardCodeByDocId(string docId, DocMoveType moveType, long firmCode)
		{
			return GetDocumentById(docId, firmCode, moveType);
		}

		public long GetDocumentById(string docId, long firmCode, DocMoveType moveType)
		{
			// The DOCID is compared case-insensitively, within the organisation only.
			return Db.Scalar<long>("SELECT MAX(CODE) FROM CARD WHERE UPPER(DOCID) = UPPER(@p0) AND IDORG = @p1", docId, firmCode);
		}

		public string GetDocId(long cardCode)
		{
			return Db.Scalar<string>("SELECT DOCID FROM CARD WHERE CODE = @p0", cardCode);
		}

		public RepDS.CARDDataTable GetCardData(long cardCode, bool withData)
		{
			return Db.Fill(new RepDS.CARDDataTable(), "SELECT " + CardColumns + " FROM CARD C WHERE C.CODE = @p0", cardCode);
		}

		public RepDS.CARDFULLDataTable GetCardByCardId(long cardCode, bool withData)
		{
			return Db.Fill(new RepDS.CARDFULLDataTable(), "SELECT CODE, FORM FROM CARD WHERE CODE = @p0", cardCode);
		}

		public Dictionary<string, object> GetCardFieldsData(long cardCode, params string[] fields)
		{
			// Names that are not CARD columns come back as null entries under their own keys.
			object[] values = Fields("CARD", cardCode, fields);
			var result = new Dictionary<string, object>();
			for (int i = 0; i < fields.Length; i++)
				result[fields[i]] = values[i];
			return result;
		}

		public object[] GetFormFieldsByCardCode(long cardCode, string[] fields)
		{
			// Reads the card's form code first, then that form's columns.
			long form = GetFormCodeByCardCode(cardCode);
			return Fields("FORMS", form, fields);
		}

		public void SaveCardFieldsData(long cardCode, Dictionary<string, object> values)
		{
			HashSet<string> cols = Db.Columns("CARD");
			// Only names found among the CARD columns are written into the statement, and CODE is
			// never updated.
			var keys = values.Keys.Where(k => cols.Contains(k) && !k.Equals("CODE", StringComparison.OrdinalIgnoreCase)).ToList();
			if (keys.Count > 0)
				Db.Execute("UPDATE CARD SET " + string.Join(", ", keys.Select((k, i) => k + " = @p" + (i + 1))) + " WHERE CODE = @p0",
					new object[] { cardCode }.Concat(keys.Select(k => values[k] == DBNull.Value ? null : values[k])).ToArray());
		}

		/// <summary>Values of the named columns of one row; a name that is not a column of the table gives null.</summary>
		internal static object[] Fields(string table, long code, string[] fields)
		{
			HashSet<string> cols = Db.Columns(table);
			// Unknown names are left out of the SELECT, but the result keeps one slot per
			// requested name.
			var known = fields.Where(cols.Contains).ToList();
			var result = new object[fields.Length];
			if (known.Count == 0)
				return result;
			// For {SENDSTT, X, DOCSTATUS} this selects SENDSTT, DOCSTATUS and returns [value,
			// null, value]. With no row, or with NULL values, the slots stay null.
			DataTable t = Db.Select("SELECT " + string.Join(", ", known) + " FROM " + table + " WHERE CODE = @p0", code);
			if (t.Rows.Count > 0)
				for (int i = 0; i < fields.Length; i++)
					if (cols.Contains(fields[i]) && !t.Rows[0].IsNull(fields[i].ToUpperInvariant()))
						result[i] = t.Rows[0][fields[i].ToUpperInvariant()];
			return result;
		}

		public long GetFormCodeByCardCode(long cardCode)
		{
			return Db.Scalar<long>("SELECT FORM FROM CARD WHERE CODE = @p0", cardCode);
		}

		public long GetFormCodeByCHARCODE(string charCode)
		{
			// A lookup only, so an unknown code is not registered; null is treated as an empty
			// code.
			return FormCode((charCode ?? "").ToUpperInvariant(), false);
		}

		public string GetCHARCODEByFormCode(long formCode)
		{
			return Db.Scalar<string>("SELECT CHARCODE FROM FORMS WHERE CODE = @p0", formCode);
		}

		public string GetCHARCODEByCardCodeWithRtfs(long cardCode)
		{
			// The char code of the card's RD record is preferred; a card with no RDCARD row falls
			// back to its own.
			return Db.Scalar<string>("SELECT COALESCE(R.CHARCODE, C.CHARCODE) FROM CARD C LEFT JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE C.CODE = @p0", cardCode);
		}

		public int GetFormPart(long formCode)
		{
			return Db.Scalar<int>("SELECT PART FROM FORMS WHERE CODE = @p0", formCode);
		}

		public DocSendStt GetCardSendSTT(long cardCode) => (DocSendStt)GetDocSendStt(cardCode);

		public DocSendStt GetDocSTT(long cardCode) => (DocSendStt)GetDocSendStt(cardCode);

		public DocSendStt GetDocFlowSTT(long cardCode) => (DocSendStt)GetDocSendStt(cardCode);

		public int GetDocSendStt(long cardCode)
		{
			return Db.Scalar<int>("SELECT SENDSTT FROM CARD WHERE CODE = @p0", cardCode);
		}

		public void SaveDocSTT(long cardCode, int sendStt)
		{
			// Every state change also stamps MODDATE.
			Db.Execute("UPDATE CARD SET SENDSTT = @p1, MODDATE = @p2 WHERE CODE = @p0", cardCode, sendStt, DateTime.Now);
		}

		public void SaveDocKvtStt(long cardCode, DocSendStt sendStt = default)
		{
			SaveDocSTT(cardCode, (int)sendStt);
		}

		public void SavePackDocSTT(long cardCode, DocSendStt sendStt)
		{
			SaveDocSTT(cardCode, (int)sendStt);
		}

		public void GetDocStatuses(long cardCode, out int sendStt, out int docStatus)
		{
			object[] v = Fields("CARD", cardCode, new[] { "SENDSTT", "DOCSTATUS" });
			// A missing column or a NULL value reads as 0.
			sendStt = v[0] == null ? 0 : Convert.ToInt32(v[0]);
			docStatus = v[1] == null ? 0 : Convert.ToInt32(v[1]);
		}

		public void GetDocSendSttAndSignNum(long cardCode, out int sendStt, out int signNum)
		{
			object[] v = Fields("CARD", cardCode, new[] { "SENDSTT", "SIGNNUM" });
			sendStt = v[0] == null ? 0 : Convert.ToInt32(v[0]);
			// No signing position on the card: -1, no signer yet.
			signNum = v[1] == null ? -1 : Convert.ToInt32(v[1]);
		}

		public int GetSignNum(long cardCode) => Db.Scalar<int>("SELECT SIGNNUM FROM CARD WHERE CODE = @p0", cardCode);

		public void SaveDocStatus(long cardCode, int docStatus) => SetCard(cardCode, "DOCSTATUS", docStatus);

		public void SaveImpFileName(long cardCode, string fileName) => SetCard(cardCode, "FILENAME", fileName);

		public void SaveDocParent(long cardCode, long parentCode) => SetCard(cardCode, "IDPARENT", parentCode);

		public long GetIDParentByCardCode(long cardCode) => Db.Scalar<long>("SELECT IDPARENT FROM CARD WHERE CODE = @p0", cardCode);

		public void SaveDocSigner(long cardCode, string signer, bool requested = false) => SetCard(cardCode, "SIGNER", signer);

		public void SaveExportDate(long cardCode) => SetCard(cardCode, "EXPORTDATE", DateTime.Now);

		public void SetDocVer(long cardCode, long ver) => SetCard(cardCode, "DOCVER", ver);

		public long GetDocSignVer(long cardCode) => Db.Scalar<long>("SELECT DOCVER FROM CARD WHERE CODE = @p0", cardCode);

		public void SetSdoLastVer(long cardCode, long ver) => SetCard(cardCode, "SDOLASTVER", ver);

		public long GetSdoLastVer(long cardCode) => Db.Scalar<long>("SELECT SDOLASTVER FROM CARD WHERE CODE = @p0", cardCode);

		public void SetPdfExpStt(long cardCode, long stt) => SetCard(cardCode, "PDFEXPSTT", stt);

		public long GetPdfExpstt(long cardCode) => Db.Scalar<long>("SELECT PDFEXPSTT FROM CARD WHERE CODE = @p0", cardCode);

		public void SetPortalCode(long cardCode, string portalCode) => SetCard(cardCode, "PORTALCODE", portalCode);

		public string GetPortalCode(long cardCode) => Db.Scalar<string>("SELECT PORTALCODE FROM CARD WHERE CODE = @p0", cardCode);

		public void SetSNDLASTADRType(long cardCode, MailAddrType addrType) => SetCard(cardCode, "SNDLASTADRTYPE", (int)addrType);

		public void UpdateOUTIDByCardCode(long cardCode, string outId) => SetCard(cardCode, "DOC_OUTID", outId);

		public bool GetInTrashStatus(long cardCode) => Db.Scalar<int>("SELECT INTRASH FROM CARD WHERE CODE = @p0", cardCode) != 0;

		public void SaveInTrashStatus(long cardCode, long idUser, bool inTrash)
		{
			// The trash date is set when trashed and cleared on restore, and the acting user is
			// recorded either way.
			Db.Execute("UPDATE CARD SET INTRASH = @p1, INTRASHDATE = @p2, MODUSER = @p3 WHERE CODE = @p0", cardCode, inTrash ? 1 : 0, inTrash ? (object)DateTime.Now : null, idUser);
		}

		private static void SetCard(long cardCode, string column, object value)
		{
			// The column name goes into the SQL text, and each caller in this file passes a fixed
			// name.
			Db.Execute("UPDATE CARD SET " + column + " = @p1 WHERE CODE = @p0", cardCode, value);
		}

		/// <summary>
		/// Stores the document's data in the card (an RTF document whole, a tax-format one into its file); with <paramref name="close"/> the card is closed too.
		/// An RTF document's number, date and partner (the sender of a received one) refresh the card's columns as the import takes them.
		/// </summary>
		public void Save(ZDocumentImplData docData, bool close)
		{
			var doc = docData.GetDocumentInstance() as DMF.Document.RTFDocument;
			if (doc == null)
				SaveDeclar(docData.FCardCode, docData.GetDocumentInstance());
			else
			{
				// On an incoming route the card's partner is the document's FIRM side; otherwise
				// it is the SIDE_*_K side.
				bool incoming = Db.Scalar<int>("SELECT ROUTE FROM RDCARD WHERE CARDCODE = @p0", docData.FCardCode) == (int)ZvitInterface.RTFDoc.RTFDocRoute.Incoming;
				// An absent or empty field gives null, so the COALESCE below keeps the card's
				// current value.
				string Value(string f) => doc.FieldExists(f) && doc.GetStringValue(f) != "" ? doc.GetStringValue(f) : null;
				// "EDRPOU" reads FIRM_EDRPOU on an incoming card, else SIDE_EDRPOU_K.
				string Side(string f) => Value(incoming ? "FIRM_" + f : "SIDE_" + f + "_K");
				// These six values are @p0 to @p5 of both updates. DOCDATE is used only when the
				// field holds a DateTime, and the partner name falls back from SHORTNAME to NAME.
				object[] head = { docData.FCardCode, Value("NUM"), doc.FieldExists("DOCDATE") ? doc.GetValue("DOCDATE") as DateTime? : null, Side("EDRPOU"), Side("SHORTNAME") ?? Side("NAME"), Side("DEPT") };
				// The document is stored as the UTF-8 bytes of its binary string form (@p6), with
				// MODDATE (@p7).
				Db.Execute("UPDATE CARD SET DOCNUM = COALESCE(@p1, DOCNUM), DOCDATE = COALESCE(@p2, DOCDATE), PEDRPOU = COALESCE(@p3, PEDRPOU), PNAME = COALESCE(@p4, PNAME), PDEPT = COALESCE(@p5, PDEPT), DOCDATA = @p6, MODDATE = @p7 WHERE CODE = @p0",
					head.Concat(new object[] { Encoding.UTF8.GetBytes(doc.ToBinaryString()), DateTime.Now }).ToArray());
				// The RD record gets the same head values, but not the data.
				Db.Execute("UPDATE RDCARD SET NUM = COALESCE(@p1, NUM), DOCDATE = COALESCE(@p2, DOCDATE), PEDRPOU = COALESCE(@p3, PEDRPOU), PNAME = COALESCE(@p4, PNAME), PDEPT = COALESCE(@p5, PDEPT) WHERE CARDCODE = @p0", head);
			}
			// Closing comes after the save, so the card is released only with its data stored.
			if (close)
				CloseDocument(docData.FCardCode);
		}

		/// <summary>Ends the editing of the card: whoever had it open no longer holds it.</summary>
		public void CloseDocument(long cardCode) => SetCard(cardCode, "OPENEDBY", null);

		public bool IsDocumentOpened(long cardCode, ref string userName)
		{
			string user = Db.Scalar<string>("SELECT OPENEDBY FROM CARD WHERE CODE = @p0", cardCode);
			// userName is left untouched when nobody has the card open.
			if (user != null)
				userName = user;
			return user != null;
		}

		public bool DeleteDocument(long cardCode)
		{
			DeleteDocumentIgnoringBlocking(cardCode);
			// Always reports success.
			return true;
		}

		public void DeleteDocumentIgnoringBlocking(long cardCode)
		{
			// The dependent rows are removed first and the card last; each table is matched by
			// CARDCODE.
			foreach (string table in new[] { "CARDJOURNALOPER", "DOCSIGN", "PACKETDOCSIGN", "CARDSIGNIMG", "RDIMAGE", "RDCARD", "RDCARDLINKS", "NAKL" })
				Db.Execute("DELETE FROM " + table + " WHERE CARDCODE = @p0", cardCode);
			Db.Execute("DELETE FROM CARD WHERE CODE = @p0", cardCode);
		}

		#endregion

		#region Journal

		public long AddCardJournalOper(long? cardCode, string fileName, OperFileType fileType, DocSendStt sendStt, string remark, byte[] notes, int? reason = null, int? operType = null, string dispName = null, string docNum = null, string operator_name = null, ExchangeMsgWay msgWay = default, string operReason = null, DateTime? datetime = null, string clientIp = null)
		{
			long code = Db.NextId("CARDJOURNALOPER");
			// The mapping is not by name: OPERTYPE gets sendStt, KVTNUM reason, NOTES remark,
			// DATAFILE notes, PDEPT docNum, RCVCERTSERIAL dispName, RCVTYPE operType, REASON
			// operReason and USERNAME the operator.
			Db.Execute("INSERT INTO CARDJOURNALOPER (CODE, CARDCODE, OPERTYPE, OPERDATE, FILENAME, DATAFILE, FILETYPE, KVTNUM, NOTES, PDEPT, RCVCERTSERIAL, RCVTYPE, REASON, USERNAME, EXCHANGEWAY) " +
				"VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14)",
				code, cardCode, (int)sendStt, datetime ?? DateTime.Now, fileName, notes, (int)fileType, reason, remark, docNum, dispName, operType, operReason, operator_name, (int)msgWay);
			return code;
		}

		public long AddCardJournalOperWithSendStt(long? cardCode, string fileName, OperFileType fileType, DocSendStt sendStt, string remark, byte[] notes, int? reason = null, int? operType = null, string dispName = null, string docNum = null, string operator_name = null, ExchangeMsgWay msgWay = default, string operReason = null, DateTime? datetime = null, string clientIp = null)
		{
			long code = AddCardJournalOper(cardCode, fileName, fileType, sendStt, remark, notes, reason, operType, dispName, docNum, operator_name, msgWay, operReason, datetime, clientIp);
			// The card's send state follows the entry only when there is a card; an entry without
			// a card changes nothing else.
			if (cardCode.HasValue)
				SaveDocSTT(cardCode.Value, (int)sendStt);
			return code;
		}

		public void AddCardJournalOperWithTextFile(long cardCode, string fileName, DocSendStt sendStt, string text, string dispName, string docNum, string operatorName)
		{
			long code = AddCardJournalOper(cardCode, fileName, OperFileType.OperFileNormal, sendStt, null, null, null, null, dispName, docNum, operatorName);
			// The text is stored as UTF-8 bytes in a second update of the new entry; null text
			// leaves TEXTFILE empty.
			Db.Execute("UPDATE CARDJOURNALOPER SET TEXTFILE = @p1 WHERE CODE = @p0", code, text == null ? null : Encoding.UTF8.GetBytes(text));
		}

		/// <summary>
		/// The journal columns without the DATAFILE and TEXTFILE blobs, which Journal adds only
		/// when asked.
		/// </summary>
		private const string JournalLite = "CODE, CARDCODE, OPERTYPE, OPERDATE, FILENAME, FILETYPE, KVTNUM, NOTES, PDEPT, RCVCERTSERIAL, RCVTYPE, REASON, RECEPTDATE, USERNAME, EXCHANGEWAY";

		private static DocJournalDS.CARDJOURNALOPERDataTable Journal(bool withData, string where, params object[] args)
		{
			// The condition is spliced in, with args bound from @p0. Rows come in operation-date
			// order, and by code within the same date.
			return Db.Fill(new DocJournalDS.CARDJOURNALOPERDataTable(), "SELECT " + JournalLite + (withData ? ", DATAFILE, TEXTFILE" : "") + " FROM CARDJOURNALOPER WHERE " + where + " ORDER BY OPERDATE, CODE", args);
		}

		public DocJournalDS.CARDJOURNALOPERDataTable GetCardJournalWithoutDataLite(long cardCode) => Journal(false, "CARDCODE = @p0", cardCode);

		public DocJournalDS.CARDJOURNALOPERDataTable GetMinCardJournal(long cardCode) => Journal(false, "CARDCODE = @p0", cardCode);

		public DocJournalDS.CARDJOURNALOPERDataTable GetCardJournalByCode(long code) => Journal(true, "CODE = @p0", code);

		public DocJournalDS GetDocFileJournal(long cardCode, bool withData)
		{
			var ds = new DocJournalDS();
			// The dataset's own empty table is replaced by the filled one of the same name.
			ds.Tables.Remove("CARDJOURNALOPER");
			ds.Tables.Add(Journal(withData, "CARDCODE = @p0", cardCode));
			return ds;
		}

		public DocJournalDS.CARDJOURNALOPERDataTable GetJournalOperByNameWithOutData(string fileName, long? cardCode = null)
		{
			// A null card code matches entries of any card.
			return Journal(false, "UPPER(FILENAME) = UPPER(@p0) AND (@p1::BIGINT IS NULL OR CARDCODE = @p1)", fileName, cardCode);
		}

		public DocJournalDS.CARDJOURNALOPERDataTable GetJournalOperByName(string fileName, long? cardCode, long firmCode)
		{
			// An entry without a card passes; one with a card must belong to a card of the
			// organisation.
			return Journal(true, "UPPER(FILENAME) = UPPER(@p0) AND (@p1::BIGINT IS NULL OR CARDCODE = @p1) AND (CARDCODE IS NULL OR CARDCODE IN (SELECT CODE FROM CARD WHERE IDORG = @p2))", fileName, cardCode, firmCode);
		}

		public byte[] GetCardJournalData(long code)
		{
			return Db.Scalar("SELECT DATAFILE FROM CARDJOURNALOPER WHERE CODE = @p0", code) as byte[];
		}

		public long GetCardJournalOperCode(long cardCode, DocSendStt sendStt)
		{
			// The latest entry of that operation on the card, found by the highest code.
			return Db.Scalar<long>("SELECT MAX(CODE) FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = @p1", cardCode, (int)sendStt);
		}

		public string GetCardOperNotes(long cardCode, DocSendStt sendStt)
		{
			return Db.Scalar<string>("SELECT NOTES FROM CARDJOURNALOPER WHERE CODE = (SELECT MAX(CODE) FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = @p1)", cardCode, (int)sendStt);
		}

		public bool CheckDocHasOperation(long cardCode, long sendStt)
		{
			// The state arrives as a long and is narrowed to int for the comparison.
			return Db.Scalar<long>("SELECT COUNT(*) FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = @p1", cardCode, (int)sendStt) > 0;
		}

		public long GetCardCodeFromJournalWithOper(string fileName, int? operType, long firmCode, bool withDeleted = false)
		{
			// A null operation type matches any operation; trashed cards count only with
			// withDeleted.
			return Db.Scalar<long>("SELECT MAX(J.CARDCODE) FROM CARDJOURNALOPER J JOIN CARD C ON C.CODE = J.CARDCODE WHERE UPPER(J.FILENAME) = UPPER(@p0) AND (@p1::INTEGER IS NULL OR J.OPERTYPE = @p1) AND C.IDORG = @p2 AND (@p3 OR COALESCE(C.INTRASH, 0) = 0)",
				fileName, operType, firmCode, withDeleted);
		}

		public DocJournalDS.CARDJOURNALOPERDataTable SaveCardJournal(DocJournalDS.CARDJOURNALOPERDataTable table)
		{
			Db.Save(table, "CARDJOURNALOPER");
			return table;
		}

		public void UpdateCardCodeInCardjournaloper(long oldCardCode, long newCardCode)
		{
			// Moves all of a card's journal entries onto another card.
			Db.Execute("UPDATE CARDJOURNALOPER SET CARDCODE = @p1 WHERE CARDCODE = @p0", oldCardCode, newCardCode);
		}

		public void UpdateCardJrnOperPartnerData(long code, string dept, string edrpou)
		{
			// The department is always overwritten, null included, while a null code keeps the
			// stored RCVCERTSERIAL.
			Db.Execute("UPDATE CARDJOURNALOPER SET PDEPT = @p1, RCVCERTSERIAL = COALESCE(@p2, RCVCERTSERIAL) WHERE CODE = @p0", code, dept, edrpou);
		}

		#endregion
	}
}
