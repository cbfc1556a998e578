using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZvitData;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;

namespace ZvitServer
{
	/// <summary>
	/// Primary documents: the templates they are made on, their versions and links, and what the program shows
	/// of them.
	/// </summary>
	public partial class RTFs
	{
		private const string TmplLite = "CODE, CHARCODE, NAME, PCTTYPE, SDOCTYPE, PARTCODE, GB_ACCESS";

		/// <summary>The template of the code, the owner's first; with the blob its text too.</summary>
		public RTFTmplDS.RDTEMPLATEDataTable GetRTFTemplate(string charCode, string edrpou, bool withBlob)
		{
			return Db.Fill(new RTFTmplDS.RDTEMPLATEDataTable(), "SELECT " + TmplLite + (withBlob ? ", RTFDOC" : "") + " FROM RDTEMPLATE WHERE UPPER(CHARCODE) = UPPER(@p0) " +
				"ORDER BY CASE WHEN OWNEREDRPOU = @p1 THEN 0 ELSE 1 END, CODE DESC", charCode, edrpou);
		}

		/// <summary>The template of the GUID (and code, version when given), the newest first.</summary>
		public RTFTmplDS.RDTEMPLATEDataTable GetRTFTemplate(string charCode, int ver, string guid)
		{
			return Db.Fill(new RTFTmplDS.RDTEMPLATEDataTable(), "SELECT * FROM RDTEMPLATE WHERE (@p2::VARCHAR IS NULL OR UPPER(GUID) = UPPER(@p2)) AND (@p0::VARCHAR IS NULL OR UPPER(CHARCODE) = UPPER(@p0)) " +
				"AND (@p1 < 0 OR VER = @p1) ORDER BY CODE DESC", string.IsNullOrEmpty(charCode) ? null : charCode, ver, string.IsNullOrEmpty(guid) ? null : guid);
		}

		/// <summary>The template a document names: by its GUID, else by its code (the owner's first); version 0 takes the newest.</summary>
		public RTFTmplDS.RDTEMPLATEDataTable GetRTFDocumentTemplate(string guid, string ownerEdrpou, string charCode, int ver, int subVer)
		{
			return Db.Fill(new RTFTmplDS.RDTEMPLATEDataTable(), "SELECT * FROM RDTEMPLATE WHERE ((@p0::VARCHAR IS NOT NULL AND UPPER(GUID) = UPPER(@p0)) OR UPPER(CHARCODE) = UPPER(@p2)) " +
				"AND (@p3 <= 0 OR VER = @p3) AND (@p4 <= 0 OR SUBVER = @p4) ORDER BY CASE WHEN UPPER(GUID) = UPPER(@p0) THEN 0 ELSE 1 END, CASE WHEN OWNEREDRPOU = @p1 THEN 0 ELSE 1 END, CODE DESC LIMIT 1",
				string.IsNullOrEmpty(guid) ? null : guid, ownerEdrpou, charCode ?? "", ver, subVer);
		}

		/// <summary>The template of the code that holds a text: the organisation's own first, else a global one.</summary>
		public RTFTmplDS.RDTEMPLATEDataTable GetRTFTemplateWithBlobCheckingByCharcode(string charCode, long idUser, string edrpou, long firmCode)
		{
			return Db.Fill(new RTFTmplDS.RDTEMPLATEDataTable(), "SELECT * FROM RDTEMPLATE WHERE UPPER(CHARCODE) = UPPER(@p0) AND RTFDOC IS NOT NULL " +
				"ORDER BY CASE WHEN OWNEREDRPOU = @p1 THEN 0 ELSE 1 END, CODE DESC LIMIT 1", charCode ?? "", edrpou);
		}

		/// <summary>
		/// Whether the user may not edit documents of the template (marked read-only), or with no code, of the kinds
		/// of forms named (setting ReadOnlyNaklOpt: the kinds, as a mask, that are read-only).
		/// </summary>
		public bool CheckIsTemplateReadOnly(long idUser, string charCode, NaklOpt naklOpt)
		{
			if (!string.IsNullOrEmpty(charCode))
				return Db.Scalar<int>("SELECT MAX(COALESCE(READONLY, 0)) FROM RDTEMPLATE WHERE UPPER(CHARCODE) = UPPER(@p0)", charCode) != 0;
			int mask = Settings.Get("ReadOnlyNaklOpt", 0);
			return mask != 0 && (mask & (int)naklOpt) == (int)naklOpt;
		}

		/// <summary>The text of the document's template: the one stored with the card, else the template of its code.</summary>
		public byte[] GetRTFBlob(long cardCode, long idUser)
		{
			byte[] packed = Db.Scalar("SELECT DATA FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1", cardCode) as byte[];
			if (packed != null)
				return ZipPacker.UnpackRawLZMA(packed);
			return Db.Scalar("SELECT T.RTFDOC FROM RDTEMPLATE T WHERE UPPER(T.CHARCODE) = UPPER(@p0) AND T.RTFDOC IS NOT NULL ORDER BY T.CODE DESC LIMIT 1", GetCharcodeByCardcode(cardCode) ?? "") as byte[];
		}

		public byte[] GetRTFXSDByGuid(string guid) => Db.Scalar("SELECT XSD FROM RDTEMPLATE WHERE UPPER(GUID) = UPPER(@p0) ORDER BY CODE DESC LIMIT 1", guid) as byte[];

		public byte[] GetRTFPDFByGuid(string guid) => Db.Scalar("SELECT PDF FROM RDTEMPLATE WHERE UPPER(GUID) = UPPER(@p0) ORDER BY CODE DESC LIMIT 1", guid) as byte[];

		/// <summary>
		/// Makes <paramref name="newCardCode"/> the newest version of the document <paramref name="cardCode"/> (its
		/// first version is the root of them all); with the signs, the signature images go over too. The root's code.
		/// </summary>
		public long CreateVerRef(long cardCode, long newCardCode, bool copySigns)
		{
			long root = Db.Scalar<long?>("SELECT VERCARDCODE FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1", cardCode) ?? cardCode;
			UpdateRDCARDField(newCardCode, "VERCARDCODE", root);
			if (copySigns)
				Db.Execute("INSERT INTO RDIMAGE (CARDCODE, SIGNSTATE, DRFO, ROUTE, SIDE, IMGDATA, SIGNERNAME, SIGNERPOSNAME) SELECT @p1, SIGNSTATE, DRFO, ROUTE, SIDE, IMGDATA, SIGNERNAME, SIGNERPOSNAME " +
					"FROM RDIMAGE I WHERE I.CARDCODE = @p0 AND NOT EXISTS (SELECT 1 FROM RDIMAGE N WHERE N.CARDCODE = @p1)", (int)cardCode, (int)newCardCode);
			return root;
		}

		/// <summary>The other versions of the document, the newest first.</summary>
		public RTFDocDS.RDCARDDataTable GetVersionDocs(long cardCode)
		{
			long root = Db.Scalar<long?>("SELECT VERCARDCODE FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1", cardCode) ?? cardCode;
			return Db.Fill(new RTFDocDS.RDCARDDataTable(), "SELECT CODE, CARDCODE FROM RDCARD WHERE (VERCARDCODE = @p0 OR CARDCODE = @p0) AND CARDCODE <> @p1 ORDER BY CARDCODE DESC", root, cardCode);
		}

		/// <summary>Stores the new links (a link already there is replaced).</summary>
		public void UpdateRTFLinks(RTFTmplDS.RDCARDLINKSDataTable links)
		{
			foreach (RTFTmplDS.RDCARDLINKSRow l in links.Rows.Cast<RTFTmplDS.RDCARDLINKSRow>().Where(r => r.RowState != DataRowState.Deleted))
			{
				Db.Execute("DELETE FROM RDCARDLINKS WHERE CARDCODE = @p0 AND LINKCARDCODE = @p1", l.CARDCODE, l.LINKCARDCODE);
				Db.Execute("INSERT INTO RDCARDLINKS (CARDCODE, NAME, LINKTYPE, IDUSER, MODDATE, NOTES, DATA, LINKCARDCODE) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
					l.CARDCODE, l["NAME"] as string, l["LINKTYPE"] as int?, l["IDUSER"] as int?, l["MODDATE"] as DateTime? ?? DateTime.Now, l["NOTES"] as string, l["DATA"] as byte[], l.LINKCARDCODE);
			}
			links.AcceptChanges();
		}

		public PrimaryDocInfo FillPrimaryDocInfo(long cardCode) => Infos("C.CODE = @p0", cardCode).FirstOrDefault();

		public PrimaryDocInfoList ReadRTFDocData(List<long> cardCodes, long firmCode) => Infos("C.CODE = ANY(@p0) ORDER BY C.CODE", (cardCodes ?? new List<long>()).ToArray());

		/// <summary>The document's name, number, period and the organisation as "EDRPOU-department".</summary>
		public void GetRtfDocShortInfo(long cardCode, ref string docName, ref string docNum, ref DateTime perDate, ref EPeriodType perType, ref string orgEdrpouDept)
		{
			DataTable t = Db.Select("SELECT C.FORMNAME, COALESCE(R.NUM, C.DOCNUM) AS DOCNUM, C.PERDATE, C.PERTYPE, O.EDRPOU, O.DEPT FROM CARD C LEFT JOIN RDCARD R ON R.CARDCODE = C.CODE " +
				"LEFT JOIN ORG O ON O.CODE = C.IDORG WHERE C.CODE = @p0", cardCode);
			if (t.Rows.Count == 0)
				return;
			DataRow r = t.Rows[0];
			docName = r["FORMNAME"] as string;
			docNum = r["DOCNUM"] as string;
			if (!r.IsNull("PERDATE"))
				perDate = (DateTime)r["PERDATE"];
			perType = (EPeriodType)(r.IsNull("PERTYPE") ? 0 : (int)r["PERTYPE"]);
			orgEdrpouDept = r["EDRPOU"] as string + (string.IsNullOrEmpty(r["DEPT"] as string) ? "" : "-" + r["DEPT"]);
		}

		/// <summary>"№ number від date" of the document, as far as it has them.</summary>
		public string GetRDCardNumDate(long cardCode)
		{
			DataTable t = Db.Select("SELECT COALESCE(R.NUM, C.DOCNUM) AS NUM, COALESCE(R.DOCDATE, C.DOCDATE) AS DOCDATE FROM CARD C LEFT JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE C.CODE = @p0", cardCode);
			if (t.Rows.Count == 0)
				return string.Empty;
			DataRow r = t.Rows[0];
			return ((r.IsNull("NUM") ? "" : "№ " + r["NUM"]) + (r.IsNull("DOCDATE") ? "" : " від " + ((DateTime)r["DOCDATE"]).ToString("dd.MM.yyyy"))).Trim();
		}

		/// <summary>The counterparty's department.</summary>
		public string GetDeptCode(long cardCode) => Db.Scalar<string>("SELECT COALESCE(R.PDEPT, C.PDEPT) FROM CARD C LEFT JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE C.CODE = @p0", cardCode);

		/// <summary>The way the document last went to the addressee, as its journal tells.</summary>
		public ExchangeMsgWay GetMsgWay(long cardCode, MailAddrType addrType)
		{
			return (ExchangeMsgWay)Db.Scalar<int>("SELECT EXCHANGEWAY FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND COALESCE(EXCHANGEWAY, 0) <> 0 AND (RCVTYPE IS NULL OR RCVTYPE = @p1) ORDER BY CODE DESC LIMIT 1",
				cardCode, (int)addrType);
		}

		/// <summary>The document of one of the organisations whose journal or signing register has the file.</summary>
		public long GetPrimaryDocCardCodeFromJrnByFileName(string fileName, List<long> orgCodes)
		{
			return Db.Scalar<long>("SELECT MAX(C.CODE) FROM CARD C WHERE C.IDORG = ANY(@p1) AND (EXISTS (SELECT 1 FROM CARDJOURNALOPER J WHERE J.CARDCODE = C.CODE AND UPPER(J.FILENAME) = UPPER(@p0)) " +
				"OR EXISTS (SELECT 1 FROM DOCSIGN S WHERE S.CARDCODE = C.CODE AND UPPER(S.FILENAME) = UPPER(@p0)))", fileName ?? "", (orgCodes ?? new List<long>()).ToArray());
		}

		private static readonly int[] ApproveOps = new[] { DocSendStt.Approved, DocSendStt.CommentApprove, DocSendStt.HrefApproved, DocSendStt.HrefNotApproved, DocSendStt.cHrefApproved, DocSendStt.StoreApproved }
			.Select(s => (int)s).ToArray();

		/// <summary>The approvals (visas) of the organisation's document that has the signed file; false when there are none.</summary>
		public bool TryGetApproveOps(string fileName, long firmCode, out DocJournalDS.CARDJOURNALOPERDataTable operations)
		{
			long card = Db.Scalar<long>("SELECT MAX(S.CARDCODE) FROM DOCSIGN S JOIN CARD C ON C.CODE = S.CARDCODE WHERE UPPER(S.FILENAME) = UPPER(@p0) AND C.IDORG = @p1", fileName ?? "", firmCode);
			operations = Db.Fill(new DocJournalDS.CARDJOURNALOPERDataTable(), "SELECT * FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = ANY(@p1) ORDER BY OPERDATE, CODE", card, ApproveOps);
			return operations.Count > 0;
		}

		public bool CheckDocumentApproved(long cardCode)
		{
			return Db.Scalar<long>("SELECT COUNT(*) FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = @p1", cardCode, (int)DocSendStt.Approved) > 0
				|| ObjHelper.GetReps.GetDocSendStt(cardCode) == (int)DocSendStt.Approved;
		}

		/// <summary>A document may go to the archive once its exchange is over: approved, rejected or delivered.</summary>
		public bool CheckCanArchiveDoc(long cardCode)
		{
			int[] final = { (int)DocSendStt.Approved, (int)DocSendStt.Reject, (int)DocSendStt.Rejected, (int)DocSendStt.Delivered, (int)DocSendStt.DocDelivered, (int)DocSendStt.FirmAccepted, (int)DocSendStt.SentAndDelivered };
			return Db.Scalar<long>("SELECT COUNT(*) FROM CARD WHERE CODE = @p0 AND COALESCE(INTRASH, 0) = 0 AND SENDSTT = ANY(@p1)", cardCode, final) > 0;
		}

		/// <summary>An error when another document of the organisation, on the same route, has the number and EDRPOU (a power of attorney issued twice).</summary>
		public ErorrInfoImpl CheckProcuratoryDocDuplicate(long cardCode, string number, string edrpou, RTFDocRoute route, long firmCode)
		{
			DataTable t = Db.Select("SELECT C.CODE, C.FORMNAME FROM CARD C JOIN RDCARD R ON R.CARDCODE = C.CODE LEFT JOIN ORG O ON O.CODE = C.IDORG WHERE C.IDORG = @p0 AND C.CODE <> @p1 " +
				"AND COALESCE(C.INTRASH, 0) = 0 AND R.ROUTE = ANY(@p2) AND COALESCE(R.NUM, C.DOCNUM) = @p3 AND COALESCE(R.PEDRPOU, C.PEDRPOU, O.EDRPOU) = @p4 " +
				"AND COALESCE(R.CHARCODE, C.CHARCODE) = (SELECT COALESCE(R2.CHARCODE, C2.CHARCODE) FROM CARD C2 LEFT JOIN RDCARD R2 ON R2.CARDCODE = C2.CODE WHERE C2.CODE = @p1 LIMIT 1) LIMIT 1",
				firmCode, cardCode, Routes(route), number, edrpou);
			return t.Rows.Count == 0 ? null : new ErorrInfoImpl(ErrorInfoKind.Error, "NUM", string.Format("Документ «{0}» № {1} для {2} вже існує", t.Rows[0]["FORMNAME"], number, edrpou), null);
		}
	}
}
