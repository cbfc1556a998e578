using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// Tax and excise invoices: their statuses, sender and registration (NAKL, one row a card beside CARD).
	/// Members not written yet are in Nakl.Pending.cs.
	/// </summary>
	public partial class Nakl : INakl
	{
		private static DMF.Storage.SQLKeeper.SQLKeeper Db => StartupConnect.Db;

		/// <summary>Sets columns of the card's NAKL row, making the row when there is none.</summary>
		private static void Set(long cardCode, string columns, params object[] values)
		{
			string[] cols = columns.Split(',');
			Db.Execute("INSERT INTO NAKL (CARDCODE, " + columns + ") VALUES (@p0, " + string.Join(", ", cols.Select((c, i) => "@p" + (i + 1))) +
				") ON CONFLICT (CARDCODE) DO UPDATE SET " + string.Join(", ", cols.Select(c => c + " = EXCLUDED." + c)),
				new object[] { cardCode }.Concat(values).ToArray());
		}

		private static T Get<T>(long cardCode, string column) => Db.Scalar<T>("SELECT " + column + " FROM NAKL WHERE CARDCODE = @p0", cardCode);

		/// <summary>The send state of the invoice's card (CARD.SENDSTT).</summary>
		public int GetNaklSendStt(long cardCode) => ObjHelper.GetReps.GetDocSendStt(cardCode);

		/// <summary>The tax service's status of the invoice (NAKL.SENDSTT).</summary>
		public NaklStatus GetNaklSendDPAStatus(long cardCode, long? firmCode = null) => (NaklStatus)Get<int>(cardCode, "SENDSTT");

		/// <summary>The statuses the tax service's side gives an invoice (NAKL.SENDSTT); any other is the partner's side's (NAKL.SENDPERSON).</summary>
		private static readonly NaklStatus[] DpaStatuses = { NaklStatus.Sent, NaklStatus.Delivered, NaklStatus.Registered, NaklStatus.GovRejected, NaklStatus.DccTemporary,
			NaklStatus.DeclineDPA, NaklStatus.DpaCancelled, NaklStatus.DpaCompleted, NaklStatus.DpaPeriodCancel, NaklStatus.FIN_DEP_ACCEPTED, NaklStatus.FIN_DEP_REJECTED,
			NaklStatus.OK, NaklStatus.POST_PROCESSING, NaklStatus.RecievedByDPA, NaklStatus.RegistredDPA, NaklStatus.CANCELED, NaklStatus.DELETED, NaklStatus.DPANotValid };

		/// <summary>
		/// The tax service's status of the invoice (<paramref name="dpaStatus"/>; the invoice's own answer, NAKL.OPERSTT, when it has one,
		/// as the buyer's revocation check reads it) and the partner's status.
		/// </summary>
		public void GetNaklSendStatuses(long cardCode, long? firmCode, out int dpaStatus, out int partnerStatus)
		{
			DataTable t = Db.Select("SELECT COALESCE(OPERSTT, SENDSTT, 0) AS O, COALESCE(SENDPERSON, 0) AS S FROM NAKL WHERE CARDCODE = @p0", cardCode);
			dpaStatus = t.Rows.Count > 0 ? Convert.ToInt32(t.Rows[0]["O"]) : 0;
			partnerStatus = t.Rows.Count > 0 ? Convert.ToInt32(t.Rows[0]["S"]) : 0;
		}

		/// <summary>Writes the status in its side's column (the tax service's or the partner's), with the invoice's own answer (<paramref name="operStatus"/>) when given.</summary>
		public void SetNaklSendStatus(long cardCode, NaklStatus? operStatus, NaklStatus status)
		{
			string column = DpaStatuses.Contains(status) ? "SENDSTT" : "SENDPERSON";
			if (operStatus.HasValue)
				Set(cardCode, column + ",OPERSTT", (int)status, (int)operStatus.Value);
			else
				Set(cardCode, column, (int)status);
		}

		/// <summary>Sets the status of the invoice whose file (import or journal) has the name.</summary>
		public void SetNaklSendStatus(string fileName, NaklStatus status)
		{
			long card = ObjHelper.GetReps.GetCardCodeByFileName(fileName);
			if (card <= 0)
				card = Db.Scalar<long>("SELECT MAX(CARDCODE) FROM CARDJOURNALOPER WHERE UPPER(FILENAME) = UPPER(@p0)", fileName);
			if (card > 0)
				SetNaklSendStatus(card, null, status);
		}

		public MailAddrType GetNaklSender(long cardCode, long formCode) => (MailAddrType)Get<int>(cardCode, "SENDER");

		public void SetNaklSender(long cardCode, long formCode, MailAddrType sender) => Set(cardCode, "SENDER", (int)sender);

		public void GetDPARegInfo(long cardCode, ref DateTime regDate, ref string regStatus)
		{
			DataTable t = Db.Select("SELECT DPAREGDATE, DPAREGSTATUS FROM NAKL WHERE CARDCODE = @p0", cardCode);
			if (t.Rows.Count == 0)
				return;
			if (!t.Rows[0].IsNull("DPAREGDATE"))
				regDate = (DateTime)t.Rows[0]["DPAREGDATE"];
			if (!t.Rows[0].IsNull("DPAREGSTATUS"))
				regStatus = (string)t.Rows[0]["DPAREGSTATUS"];
		}

		public void SetDPARegInfo(string charCode, long cardCode, DateTime regDate, string regStatus) => Set(cardCode, "DPAREGDATE,DPAREGSTATUS", regDate, regStatus);

		/// <summary>The registration number the tax service gave on sending, with the sending date.</summary>
		public void FillSEND_DPA_InfoInNakl(long cardCode, DateTime sendDate, string regNum)
		{
			Set(cardCode, "SENDDPADATE,REGNUM", sendDate, regNum);
			Db.Execute("UPDATE CARD SET REGNUM = @p1 WHERE CODE = @p0", cardCode, regNum);
		}

		public void FillDECLINE_DPA_DATEInNakl(string fileName, long firmCode, DateTime date)
		{
			long card = CheckDocByFileName(fileName, firmCode);
			if (card > 0)
				Set(card, "DECLINEDPADATE", date);
		}

		/// <summary>The organisation's invoice whose file (import or journal) has the name; 0 when none.</summary>
		public long CheckDocByFileName(string fileName, long firmCode)
		{
			return Db.Scalar<long>("SELECT MAX(C.CODE) FROM CARD C WHERE C.IDORG = @p1 AND (UPPER(C.FILENAME) = UPPER(@p0) OR EXISTS " +
				"(SELECT 1 FROM CARDJOURNALOPER J WHERE J.CARDCODE = C.CODE AND UPPER(J.FILENAME) = UPPER(@p0)))", fileName, firmCode);
		}

		public string GetNaklPartnerName(long cardCode) => Db.Scalar<string>("SELECT PNAME FROM CARD WHERE CODE = @p0", cardCode);

		/// <summary>The partner's tax number from the organisation's partners' book.</summary>
		public string GetIPN(long cardCode, long firmCode)
		{
			return Db.Scalar<string>("SELECT P.INDTAXNUM FROM CARD C JOIN HBPARTNER P ON P.NUM = C.PEDRPOU JOIN HBPARTNERGRP G ON G.CODE = P.IDPARTNERGRP AND G.IDORG = @p1 WHERE C.CODE = @p0 ORDER BY P.CODE LIMIT 1",
				cardCode, firmCode);
		}

		public void SetInERPNFlagNakl(long cardCode) => Set(cardCode, "INERPN", 1);

		public void SetInERPNFlagD2(long cardCode) => Set(cardCode, "INERPN", 1);

		public void SaveNaklSmkor1Field(long cardCode, long value) => Set(cardCode, "SMKOR1", value);

		public void SavePost2ProcState(long cardCode, bool processed, bool success) => Set(cardCode, "POST2PROCESSED,POST2SUCCESS", processed ? 1 : 0, success ? 1 : 0);

		public void SetNaklGovQuery(long cardCode, bool isMain, long qryCode) => Set(cardCode, isMain ? "GOVQRY" : "GOVQRYADD", qryCode);

		public void SetNaklAdd2RcpDate(long cardCode, DateTime date, bool received) => Set(cardCode, "ADD2RCPDATE,ADD2RECEIVED", date, received ? 1 : 0);

		public void UpdateUnblockingDate(long cardCode, string fileName, DateTime date) => Set(cardCode, "UNBLOCKDATE", date);

		/// <summary>The organisation's tax invoices (or, otherwise, their corrections) registered under the number on the day.</summary>
		public List<long> GetRegisteredDocCodes(DateTime regDate, string regNum, bool isPN, long firmCode)
		{
			return Db.Select("SELECT C.CODE, C.CHARCODE FROM CARD C JOIN NAKL N ON N.CARDCODE = C.CODE WHERE C.IDORG = @p0 AND N.REGNUM = @p1 AND CAST(N.SENDDPADATE AS DATE) = @p2 ORDER BY C.CODE",
				firmCode, regNum, regDate.Date).Rows.Cast<DataRow>()
				.Where(r => isPN ? ((string)r["CHARCODE"]).IsPNForm() : ((string)r["CHARCODE"]).IsD2Form()).Select(r => Convert.ToInt64(r["CODE"])).ToList();
		}

		/// <summary>A received fuel excise invoice may be sent to the tax service while it has not been sent there.</summary>
		public bool CanSendDPAIncomingExciseInvoice(long cardCode)
		{
			return GetMainTableDataList(new List<long> { cardCode }).Any(i => i.NaklType == NaklMoveType.Incoming && (i.SEND_DPA ?? 0) == (int)NaklStatus.None);
		}

		/// <summary>
		/// Records the post office's notice of delivery (<paramref name="data"/>) on the organisation's invoice sent
		/// through the post office under the file name; the operation's code, 0 when the invoice did not go that way.
		/// </summary>
		public long CreateDeliveredByPostamtOper(byte[] data, long firmCode, string fileName)
		{
			long card = CheckDocByFileName(fileName, firmCode);
			if (card <= 0 || GetPostamtDocInfo(card) == null)
				return 0;
			return ObjHelper.GetReps.AddCardJournalOperWithSendStt(card, fileName, OperFileType.KvtDelivered, DocSendStt.DELIVERED_BY_POSTAMT, null, data, msgWay: ExchangeMsgWay.Postamt);
		}

		/// <summary>The corrections (appendix 2) made to the invoice, found by their parent card.</summary>
		public List<long> GetDod1CorrespToNakl(long cardCode, long firmCode)
		{
			return Db.Select("SELECT CODE, CHARCODE FROM CARD WHERE IDPARENT = @p0 AND IDORG = @p1 AND COALESCE(INTRASH, 0) = 0 ORDER BY CODE", cardCode, firmCode).Rows.Cast<DataRow>()
				.Where(r => ((string)r["CHARCODE"]).IsD2Form()).Select(r => Convert.ToInt64(r["CODE"])).ToList();
		}

		/// <summary>The first correction made to the invoice; -1 when none.</summary>
		public long GetCorrespDod1(long cardCode)
		{
			long firm = Db.Scalar<long>("SELECT IDORG FROM CARD WHERE CODE = @p0", cardCode);
			List<long> d1 = GetDod1CorrespToNakl(cardCode, firm);
			return d1.Count > 0 ? d1[0] : -1;
		}

		/// <summary>The registration number of an excise document: the invoice's own one, or the one of the invoice a copy was made of.</summary>
		public string GetExciseDpaRnByCardCode(long cardCode, SDoc sDoc)
		{
			return Db.Scalar<string>("SELECT COALESCE(N.REGNUM, P.REGNUM, C.REGNUM) FROM CARD C LEFT JOIN NAKL N ON N.CARDCODE = C.CODE LEFT JOIN NAKL P ON P.CARDCODE = C.IDPARENT WHERE C.CODE = @p0", cardCode);
		}

		/// <summary>The organisation's excise invoices (or, otherwise, the other excise documents) registered under the number on the day.</summary>
		public List<long> GetExciseRegisteredDocCodes(DateTime regDate, string regNum, bool isInvoice, long firmCode)
		{
			return Db.Select("SELECT C.CODE, C.CHARCODE FROM CARD C JOIN NAKL N ON N.CARDCODE = C.CODE WHERE C.IDORG = @p0 AND N.REGNUM = @p1 AND CAST(COALESCE(N.DPAREGDATE, N.SENDDPADATE) AS DATE) = @p2 ORDER BY C.CODE",
				firmCode, regNum, regDate.Date).Rows.Cast<DataRow>()
				.Where(r => ((string)r["CHARCODE"]).IsExciseForm() && ((string)r["CHARCODE"]).IsExciseInvoice() == isInvoice).Select(r => Convert.ToInt64(r["CODE"])).ToList();
		}

		public long GetNaklCardCodeBySignCode(long docSignCode) => Db.Scalar<long>("SELECT CARDCODE FROM DOCSIGN WHERE CODE = @p0", docSignCode);

		public NaklInfo2 GetNaklDocProps(long cardCode, long formCode) => GetNaklDocProps(cardCode, ObjHelper.GetReps.GetCHARCODEByFormCode(formCode));

		/// <summary>The invoice's statuses and route flag, and whether the buyer registers it (a correction lowering the sums).</summary>
		public NaklInfo2 GetNaklDocProps(long cardCode, string charCode)
		{
			NaklMainTableItem item = GetMainTableDataList(new List<long> { cardCode }).FirstOrDefault();
			if (item == null)
				return null;
			bool minus = (charCode ?? item.CHARCODE).IsD2Form() && CorrectionSum(cardCode) < 0;
			return new NaklInfo2 { SendDPA = item.SEND_DPA ?? 0, SendPerson = item.SEND_PERSON ?? 0, IgnoreRoute = item.IgnoreRoute, MinusDod2 = minus, RegisteringByBuyer = minus };
		}

		/// <summary>The total of the tax adjustment a correction makes (R001G03 of its body); 0 when it has none.</summary>
		private static decimal CorrectionSum(long cardCode)
		{
			byte[] data = Db.Scalar("SELECT DOCDATA FROM CARD WHERE CODE = @p0", cardCode) as byte[];
			if (data == null)
				return 0;
			var xml = new System.Xml.XmlDocument();
			try
			{
				using (var ms = new System.IO.MemoryStream(data))
					xml.Load(ms);
			}
			catch (System.Xml.XmlException)
			{
				return 0;
			}
			decimal sum;
			string text = xml.SelectSingleNode("/DECLAR/DECLARBODY/R001G03")?.InnerText.Trim();
			return decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out sum) ? sum : 0;
		}

		public bool IsAdd2RegisteringByBuyer(long cardCode) => GetNaklDocProps(cardCode, (string)null)?.RegisteringByBuyer == true;

		/// <summary>An excise document is registered by the buyer when it is a received excise invoice.</summary>
		public bool IsExciseRegisteringByBuyer(long cardCode, SDoc sDoc)
		{
			NaklMainTableItem item = GetMainTableDataList(new List<long> { cardCode }).FirstOrDefault();
			return item != null && (item.CHARCODE ?? "").IsExciseInvoice() && item.NaklType == NaklMoveType.Incoming;
		}

		/// <summary>
		/// The file name of the invoice as it came from the partner (<paramref name="partner"/>), or as it was last sent to
		/// the partner; null when there is none. Both are journaled as Sent: the receive journals a counterparty's invoice so.
		/// </summary>
		public string GetOrigFilenamePartner(long cardCode, bool partner)
		{
			return Db.Scalar<string>("SELECT FILENAME FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = @p1 AND FILENAME IS NOT NULL ORDER BY CODE DESC LIMIT 1",
				cardCode, (int)DocSendStt.Sent);
		}

		/// <summary>The document's id at the post office with its partner, when the invoice went through the post office; otherwise null.</summary>
		public DocPostamtRcvInfo GetPostamtDocInfo(long cardCode)
		{
			DataTable t = Db.Select("SELECT C.DOC_OUTID, C.PEDRPOU, C.PDEPT FROM CARD C WHERE C.CODE = @p0 AND C.DOC_OUTID IS NOT NULL AND EXISTS " +
				"(SELECT 1 FROM CARDJOURNALOPER J WHERE J.CARDCODE = C.CODE AND J.EXCHANGEWAY IN (@p1, @p2))", cardCode, (int)ExchangeMsgWay.Postamt, (int)ExchangeMsgWay.WayPostamt);
			if (t.Rows.Count == 0)
				return null;
			return new DocPostamtRcvInfo { DocId = t.Rows[0]["DOC_OUTID"] as string, Edrpou = t.Rows[0]["PEDRPOU"] as string, Dept = t.Rows[0]["PDEPT"] as string };
		}

		public NaklProcSpeciality GetProcSpeciality(long cardCode) => (NaklProcSpeciality)Get<int>(cardCode, "PROCTYPE");

		/// <summary>A signature may still be added to the invoice: it has a signing row and fewer signatures than its sign queue asks for.</summary>
		public bool HasSignAddAnybodyAction(long cardCode)
		{
			DataTable t = Db.Select("SELECT IDORG, FORM, COALESCE(SIGNNUM, 0) AS S FROM CARD WHERE CODE = @p0 AND EXISTS (SELECT 1 FROM DOCSIGN WHERE CARDCODE = @p0)", cardCode);
			return t.Rows.Count > 0 && Convert.ToInt32(t.Rows[0]["S"]) < DocSignHelper.CreateSignQueueList(Convert.ToInt64(t.Rows[0]["IDORG"]), Convert.ToInt64(t.Rows[0]["FORM"]).GetFormPartByFormCode()).Length;
		}

		/// <summary>The tax service's answer on risk criteria received for the invoice (a card of the organisation linked to it); 0 when none.</summary>
		public long SeekRiskAnswerByNakl(long cardCode, long firmCode)
		{
			return Db.Select("SELECT CODE, FORM FROM CARD WHERE IDPARENT = @p0 AND IDORG = @p1 AND COALESCE(INTRASH, 0) = 0 ORDER BY CODE DESC", cardCode, firmCode).Rows.Cast<DataRow>()
				.Where(r => !r.IsNull("FORM") && Convert.ToInt64(r["FORM"]).IsGnauRiskAnswerDoc()).Select(r => Convert.ToInt64(r["CODE"])).FirstOrDefault();
		}

		/// <summary>Marks the invoice as entered (or not) in the register of tax invoices.</summary>
		public void UpdateNaklregInRnnTab2(long cardCode, bool registered) => Set(cardCode, "INRNN", registered ? 1 : 0);

		/// <summary>Records the direction of an invoice taken in from the organisation's department or another of its offices.</summary>
		public void UpdateNaklRegStatusForSingleDocument(long cardCode, NaklMoveType moveType, long formCode, bool coveringForm)
		{
			if (coveringForm && cardCode > 0)
				Set(cardCode, "MOVETYPE", (int)moveType);
		}

		/// <summary>Writes the partner found in the reference books into the card.</summary>
		public void UpdatePartnerInfo(long cardCode, long formCode, PartnerInfo partner)
		{
			Db.Execute("UPDATE CARD SET PEDRPOU = @p1, PDEPT = @p2, PNAME = COALESCE(@p3, PNAME) WHERE CODE = @p0", cardCode, partner.EDRPOU, partner.Dept, partner[PartnerField.ShortName] ?? partner.Name);
		}
	}
}
