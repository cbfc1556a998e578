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

		public int GetNaklSendStt(long cardCode) => Get<int>(cardCode, "SENDSTT");

		public NaklStatus GetNaklSendDPAStatus(long cardCode, long? firmCode = null) => (NaklStatus)GetNaklSendStt(cardCode);

		/// <summary>The status of the last operation (<paramref name="operType"/>) and of the invoice.</summary>
		public void GetNaklSendStatuses(long cardCode, long? firmCode, out int operType, out int status)
		{
			DataTable t = Db.Select("SELECT COALESCE(OPERSTT, 0) AS O, COALESCE(SENDSTT, 0) AS S FROM NAKL WHERE CARDCODE = @p0", cardCode);
			operType = t.Rows.Count > 0 ? Convert.ToInt32(t.Rows[0]["O"]) : 0;
			status = t.Rows.Count > 0 ? Convert.ToInt32(t.Rows[0]["S"]) : 0;
		}

		public void SetNaklSendStatus(long cardCode, NaklStatus? operStatus, NaklStatus status)
		{
			if (operStatus.HasValue)
				Set(cardCode, "SENDSTT,OPERSTT", (int)status, (int)operStatus.Value);
			else
				Set(cardCode, "SENDSTT", (int)status);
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
	}
}
