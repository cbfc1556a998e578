using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.DocFlow;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;

namespace ZvitServer
{
	/// <summary>
	/// What happens to the documents after they are stored: the document flow's queue of documents in process
	/// (DFINPROC: a card's exchanges in order, the first not ended being the current one), unread marks (UNREADOPER),
	/// check errors (DOCERRORS), signature pictures (CARDSIGNIMG, RDIMAGE), revocations waiting for their document
	/// (REVOCATION) and the iXBRL files of reports (XBRL, XBRLP7S).
	/// </summary>
	public partial class Reps
	{
		#region Document flow

		private static void AddToInProc(long cardCode, long firmCode, SDoc sDoc, DFXchgCode xchgCode, NNXchgMode mode)
		{
			Db.Execute("INSERT INTO DFINPROC (CODE, CARDCODE, IDORG, SDOC, XCHGCODE, XMODE, ENDED) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 0)",
				Db.NextId("DFINPROC"), cardCode, firmCode, (int)sDoc, (int)xchgCode, (int)mode);
		}

		/// <summary>The card's kind: its RDCARD row's; a tax invoice's (it has none) its form's.</summary>
		internal static SDoc CardKind(long cardCode)
		{
			object kind = Db.Scalar("SELECT COALESCE(MAX(SDOCTYPE), 0) FROM RDCARD WHERE CARDCODE = @p0 HAVING COUNT(*) > 0", cardCode);
			return kind != null ? (SDoc)Convert.ToInt32(kind) : Db.Scalar<long>("SELECT COALESCE(FORM, 0) FROM CARD WHERE CODE = @p0", cardCode).GetSDocTypeByFormCode();
		}

		/// <summary>Puts the incoming card in process with the first exchange the organisation's flow sets for its kind.</summary>
		public void DFAddIncomingToInProc(SDoc sDoc, long firmCode, long cardCode)
		{
			DFXchgCode code = DFXchgCode.None;
			NNXchgMode mode = NNXchgMode.Default;
			DMFEnvironment.GetObject<IDFDocParams>().GetFirstXchgCode(firmCode, sDoc, RTFDocRoute.Incoming, ref code, ref mode);
			AddToInProc(cardCode, firmCode, sDoc, code, mode);
		}

		/// <summary>Puts the card in process with the exchange given, in place of what it had.</summary>
		public void DFSetToInProc(SDoc sDoc, long firmCode, long cardCode, DFXchgCode xchgCode, NNXchgMode mode)
		{
			DFDelFromInProc(cardCode, true);
			AddToInProc(cardCode, firmCode, sDoc, xchgCode, mode);
		}

		public void DirectAddToInProc(long[] cardCodes, long firmCode, DFXchgCode xchgCode, NNXchgMode mode)
		{
			foreach (long card in cardCodes)
				AddToInProc(card, firmCode, CardKind(card), xchgCode, mode);
		}

		/// <summary>Takes the card out of process: all its exchanges, or the current one.</summary>
		public void DFDelFromInProc(long cardCode, bool all)
		{
			Db.Execute("DELETE FROM DFINPROC WHERE CARDCODE = @p0 AND (@p1 OR CODE = (SELECT MIN(CODE) FROM DFINPROC WHERE CARDCODE = @p0 AND ENDED = 0))", cardCode, all);
		}

		public void DFSetRouteEnded(long cardCode) => Db.Execute("UPDATE DFINPROC SET ENDED = 1 WHERE CARDCODE = @p0", cardCode);

		/// <summary>Ends the card's current exchange; true when another one follows and is current now.</summary>
		public bool DFSwitchDocToNextRoute(long cardCode, SDoc sDoc)
		{
			Db.Execute("UPDATE DFINPROC SET ENDED = 1 WHERE CODE = (SELECT MIN(CODE) FROM DFINPROC WHERE CARDCODE = @p0 AND ENDED = 0)", cardCode);
			return Db.Scalar<long>("SELECT COUNT(*) FROM DFINPROC WHERE CARDCODE = @p0 AND ENDED = 0", cardCode) > 0;
		}

		/// <summary>The card's current exchange; None for a card not in process, null for no such card of the organisation.</summary>
		public DFXchgCode? GetCurXChgCode(long cardCode, long firmCode)
		{
			if (Db.Scalar<long>("SELECT COUNT(*) FROM CARD WHERE CODE = @p0 AND IDORG = @p1", cardCode, firmCode) == 0)
				return null;
			return (DFXchgCode)Db.Scalar<int>("SELECT XCHGCODE FROM DFINPROC WHERE CARDCODE = @p0 AND ENDED = 0 ORDER BY CODE LIMIT 1", cardCode);
		}

		#endregion

		#region Marks and errors

		/// <summary>Marks an operation on the document as not yet read by the users, with its note.</summary>
		public void MarkDocOpUnreaded(UreadDocType docType, long cardCode, DocSendStt sendStt, string fileName)
		{
			Db.Execute("INSERT INTO UNREADOPER (CODE, CARDCODE, DOCTYPE, SENDSTT, NOTES, OPERDATE) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
				Db.NextId("UNREADOPER"), cardCode, (int)docType, (int)sendStt, fileName, DateTime.Now);
		}

		/// <summary>Replaces the stored check errors of the card.</summary>
		public void SaveDocErrorInfo(long cardCode, DocErrorInfoList errors)
		{
			Db.Execute("DELETE FROM DOCERRORS WHERE CARDCODE = @p0", cardCode);
			foreach (ErorrInfoImpl e in errors ?? new DocErrorInfoList())
				Db.Execute("INSERT INTO DOCERRORS (CARDCODE, KIND, FIELDNAME, MESSAGE, LINE) VALUES (@p0, @p1, @p2, @p3, @p4)", cardCode, (int)e.Kind, e.filedName, e.errorMessage, e.line);
		}

		public void LoadDocErrorInfo(long cardCode, out DocErrorInfoList errors)
		{
			errors = new DocErrorInfoList();
			foreach (DataRow r in Db.Select("SELECT KIND, FIELDNAME, MESSAGE, LINE FROM DOCERRORS WHERE CARDCODE = @p0 ORDER BY CTID", cardCode).Rows)
				errors.Add(new ErorrInfoImpl((ErrorInfoKind)Convert.ToInt32(r["KIND"]), r["FIELDNAME"] as string, r["MESSAGE"] as string, r.IsNull("LINE") ? (int?)null : Convert.ToInt32(r["LINE"])));
		}

		#endregion

		#region Journal checks

		private const string LastSent = "SELECT {0} FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = @p1 ORDER BY OPERDATE DESC, CODE DESC LIMIT 1";

		/// <summary>The last operation of the status was made for the receiver's address type.</summary>
		public bool CheckDocLastOperRcvType(long cardCode, int naklStatus, MailAddrType rcvType)
		{
			object type = Db.Scalar(string.Format(LastSent, "RCVTYPE"), cardCode, naklStatus);
			return type != null && Convert.ToInt32(type) == (int)rcvType;
		}

		/// <summary>The last sending went through the post office; <paramref name="info"/> is the address it went to.</summary>
		public bool IsDocSentBySWinED(long cardCode, out string info) => SentBy(cardCode, out info, ExchangeMsgWay.Postamt, ExchangeMsgWay.WayPostamt);

		public bool IsDocSentBySDO(long cardCode, ref string info)
		{
			string addr;
			bool sdo = SentBy(cardCode, out addr, ExchangeMsgWay.SDO);
			if (sdo)
				info = addr;
			return sdo;
		}

		private static bool SentBy(long cardCode, out string info, params ExchangeMsgWay[] ways)
		{
			DataTable t = Db.Select(string.Format(LastSent, "EXCHANGEWAY, RCVCERTSERIAL"), cardCode, (int)DocSendStt.Sent);
			info = t.Rows.Count > 0 ? t.Rows[0]["RCVCERTSERIAL"] as string : null;
			return t.Rows.Count > 0 && !t.Rows[0].IsNull("EXCHANGEWAY") && ways.Contains((ExchangeMsgWay)Convert.ToInt32(t.Rows[0]["EXCHANGEWAY"]));
		}

		/// <summary>The card repeats an earlier card of the organisation (the same document id); with <paramref name="checkSend"/>, one already sent.</summary>
		public bool IsUpdIncDoc(long cardCode, bool checkSend)
		{
			return Db.Scalar<long>("SELECT COUNT(*) FROM CARD C JOIN CARD E ON E.IDORG = C.IDORG AND UPPER(E.DOCID) = UPPER(C.DOCID) AND E.CODE < C.CODE WHERE C.CODE = @p0 AND (NOT @p1 OR E.SENDSTT = @p2)",
				cardCode, checkSend, (int)DocSendStt.Sent) > 0;
		}

		/// <summary>The primary document of the organisation last sent or received in the file.</summary>
		public long GetRTFCardCodeByFileName(string fileName, long firmCode)
		{
			return Db.Scalar<long>("SELECT MAX(J.CARDCODE) FROM CARDJOURNALOPER J JOIN CARD C ON C.CODE = J.CARDCODE JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE UPPER(J.FILENAME) = UPPER(@p0) AND C.IDORG = @p1",
				fileName, firmCode);
		}

		#endregion

		#region Signature pictures

		public SignImagesDS.CARDSIGNIMGDataTable GetSignImages(long cardCode)
		{
			return Db.Fill(new SignImagesDS.CARDSIGNIMGDataTable(), "SELECT CODE, IMG, SIGNSTATE FROM CARDSIGNIMG WHERE CARDCODE = @p0 ORDER BY CODE", cardCode);
		}

		/// <summary>Removes the pictures of the signatures received with the document.</summary>
		public void ClearReceivedImages(long cardCode) => Db.Execute("DELETE FROM CARDSIGNIMG WHERE CARDCODE = @p0 AND SIDE = 1", cardCode);

		public void SaveDocSignImages(long firmCode, long cardCode, List<RepSignImage> images, List<UAExtCertInfo> certs, bool swiftIfExists) => SaveDocSignImages(firmCode, cardCode, images, certs, swiftIfExists, 0, null);

		/// <summary>
		/// Stores the pictures of the signatures with the document, for the side (1 received, 2 own, 0 unknown); without pictures,
		/// one is drawn for each certificate's owner. A picture of the same signer and role replaces the old one when asked.
		/// </summary>
		public void SaveDocSignImages(long firmCode, long cardCode, List<RepSignImage> images, List<UAExtCertInfo> certs, bool forMultiSigned, int side, int? routePosition)
		{
			if (images == null || images.Count == 0)
				images = (certs ?? new List<UAExtCertInfo>()).Select(c => new RepSignImage
				{
					Data = DocSignHelper.GetImgFileBuffer("ЕП " + c.Name, (DocSignState)c.Type, 96, false),
					SignState = (DocSignState)c.Type,
					SignerDrfo = c.DRFO,
					SignerName = c.Name,
					SignerPosName = c.Title
				}).ToList();
			foreach (RepSignImage img in images.Where(i => i.Data != null))
			{
				if (forMultiSigned)
					Db.Execute("DELETE FROM CARDSIGNIMG WHERE CARDCODE = @p0 AND SIGNSTATE = @p1 AND COALESCE(DRFO, '') = COALESCE(@p2, '')", cardCode, (int)img.SignState, img.SignerDrfo);
				Db.Execute("INSERT INTO CARDSIGNIMG (CODE, IMG, SIGNSTATE, CARDCODE, DRFO, SIGNERNAME, SIDE) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
					Db.NextId("CARDSIGNIMG"), img.Data, (int)img.SignState, cardCode, img.SignerDrfo, img.SignerName, img.Side >= 0 ? img.Side : side);
			}
		}

		public void DeleteRDIMAGEByCardCode(long cardCode) => Db.Execute("DELETE FROM RDIMAGE WHERE CARDCODE = @p0", cardCode);

		/// <summary>Keeps one picture (the last) per signer, role and side of the primary document; or only among the persons' signatures (with a DRFO).</summary>
		public void DeleteDuplicateRDIMAGEByCardCode(long cardCode, bool onlyAdvanceSigns)
		{
			Db.Execute("DELETE FROM RDIMAGE I WHERE I.CARDCODE = @p0 AND (NOT @p1 OR I.DRFO IS NOT NULL) AND EXISTS (SELECT 1 FROM RDIMAGE L WHERE L.CARDCODE = I.CARDCODE AND L.CODE > I.CODE " +
				"AND L.SIGNSTATE IS NOT DISTINCT FROM I.SIGNSTATE AND L.DRFO IS NOT DISTINCT FROM I.DRFO AND L.SIDE IS NOT DISTINCT FROM I.SIDE)", (int)cardCode, onlyAdvanceSigns);
		}

		#endregion

		#region Revocations

		/// <summary>Keeps a revocation that came before its document, to be applied when the document arrives.</summary>
		public void AddWaitingRevocation(long firmCode, string fileName, DateTime timeStamp, byte[] data)
		{
			DropRevocation(firmCode, fileName);
			Db.Execute("INSERT INTO REVOCATION (IDORG, FILENAME, RCVTIME, RPLBODY) VALUES (@p0, @p1, @p2, @p3)", firmCode, fileName, timeStamp, data);
		}

		public DataTable GetRevocation(long firmCode, string fileName)
		{
			return Db.Select("SELECT FILENAME, RCVTIME, RPLBODY FROM REVOCATION WHERE IDORG = @p0 AND UPPER(FILENAME) = UPPER(@p1)", firmCode, fileName);
		}

		public void DropRevocation(long firmCode, string fileName) => Db.Execute("DELETE FROM REVOCATION WHERE IDORG = @p0 AND UPPER(FILENAME) = UPPER(@p1)", firmCode, fileName);

		#endregion

		#region iXBRL

		public void AddXBRL(long cardCode, byte[] data, string fileName)
		{
			Db.Execute("INSERT INTO XBRL (CODE, CARDCODE, FILENAME, DATA) VALUES (@p0, @p1, @p2, @p3)", Db.NextId("XBRL"), cardCode, fileName, data);
		}

		/// <summary>The card's last iXBRL file: its code and name.</summary>
		public void LoadXBRL(long cardCode, ref long xbrlCode, ref string fileName)
		{
			DataTable t = Db.Select("SELECT CODE, FILENAME FROM XBRL WHERE CARDCODE = @p0 ORDER BY CODE DESC LIMIT 1", cardCode);
			if (t.Rows.Count == 0)
				return;
			xbrlCode = Convert.ToInt64(t.Rows[0]["CODE"]);
			fileName = t.Rows[0]["FILENAME"] as string;
		}

		/// <summary>A signature of the iXBRL file <paramref name="cardCode"/> (the file's code, as LoadXBRL gives it).</summary>
		public void AddXBRLP7S(long cardCode, byte[] data, string certInfo)
		{
			Db.Execute("INSERT INTO XBRLP7S (CODE, XBRLCODE, DATA, CERTINFO) VALUES (@p0, @p1, @p2, @p3)", Db.NextId("XBRLP7S"), cardCode, data, certInfo);
		}

		/// <summary>Sets whom the card's iXBRL files came from.</summary>
		public void SetXBRLRoute(long cardCode, string route) => Db.Execute("UPDATE XBRL SET ROUTE = @p1 WHERE CARDCODE = @p0", cardCode, route);

		#endregion
	}
}
