using System;
using System.Data;
using DMF.Storage.SQLKeeper;
using ZvitInterface;
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	/// <summary>
	/// The counters of the comparison of the organisation's tax invoices with the tax service's register (REGSTATCNT,
	/// a row a day and filled part): the day's invoices and how many are registered, the query about the day and its
	/// answer (a card whose parent the query is), whether the answer is newer than the invoices (actual), when the
	/// day was last checked by date and by list, and the same for the state queries (SMKOR).
	/// </summary>
	public class Comparison : IComparison
	{
		private static SQLKeeper Db => StartupConnect.Db;

		/// <summary>The counters of the days of the period.</summary>
		public DataTable GetRegStatCountersDetail(long firmCode, DateTime dateBeg, DateTime dateEnd, bool erpn, bool dpa, bool smkor)
		{
			return Db.Select("SELECT REGDATE, CNTDOC, CNTREG, REQCODE, ANSWERCODE, ISFILL, CNTACTUAL, CHKBYDATE, CHKBYLIST, " +
				"COALESCE(CAST(ANSWERNUMSMKOR AS VARCHAR), 'Не відправлявся') AS ANSWERNUMSMKOR, ANSWERCODESMKOR, CHKBYDATESMKOR " +
				"FROM REGSTATCNT WHERE IDORG = @p0 AND REGDATE BETWEEN @p1 AND @p2 ORDER BY REGDATE, ISFILL", firmCode, dateBeg.Date, dateEnd.Date);
		}

		/// <summary>
		/// With <paramref name="smkor"/> and a <paramref name="counter"/>, names that state query as the days'
		/// SMKOR query; else counts the days of the period afresh (a day not counted before gets its row).
		/// </summary>
		public void UpdateDocRegCounter(long firmCode, DateTime dateBeg, DateTime dateEnd, bool erpn, bool dpa, bool smkor, long counter)
		{
			if (smkor && counter != 0)
			{
				Db.Execute("UPDATE REGSTATCNT SET ANSWERNUMSMKOR = @p3 WHERE IDORG = @p0 AND REGDATE BETWEEN @p1 AND @p2", firmCode, dateBeg.Date, dateEnd.Date, counter);
				return;
			}
			Db.Execute("INSERT INTO REGSTATCNT (IDORG, REGDATE, ISFILL) SELECT @p0, D::DATE, 0 FROM generate_series(@p1::DATE, @p2::DATE, INTERVAL '1 day') D ON CONFLICT DO NOTHING",
				firmCode, dateBeg.Date, dateEnd.Date);
			const string Invoices = "FROM CARD C JOIN NAKL N ON N.CARDCODE = C.CODE WHERE C.IDORG = S.IDORG AND C.DOCDATE >= S.REGDATE AND C.DOCDATE < S.REGDATE + 1 AND COALESCE(C.INTRASH, 0) = 0";
			Db.Execute("UPDATE REGSTATCNT S SET CNTDOC = (SELECT COUNT(*) " + Invoices + "), CNTREG = (SELECT COUNT(*) " + Invoices + " AND N.DPAREGDATE IS NOT NULL), " +
				"ANSWERCODE = (SELECT MAX(A.CODE) FROM CARD A WHERE A.IDPARENT = S.REQCODE AND COALESCE(A.INTRASH, 0) = 0), " +
				"ANSWERCODESMKOR = (SELECT MAX(A.CODE) FROM CARD A WHERE A.IDPARENT = S.ANSWERNUMSMKOR AND COALESCE(A.INTRASH, 0) = 0) " +
				"WHERE IDORG = @p0 AND REGDATE BETWEEN @p1 AND @p2", firmCode, dateBeg.Date, dateEnd.Date);
			Db.Execute("UPDATE REGSTATCNT S SET CNTACTUAL = CASE WHEN (SELECT CREATEDATE FROM CARD WHERE CODE = S.ANSWERCODE) >= COALESCE((SELECT MAX(C.MODDATE) " + Invoices + "), '-infinity') THEN 1 ELSE 0 END " +
				"WHERE IDORG = @p0 AND REGDATE BETWEEN @p1 AND @p2", firmCode, dateBeg.Date, dateEnd.Date);
		}

		/// <summary>Marks the day's part as checked by date (by the state query with <paramref name="smkor"/>) now.</summary>
		public void UpdateCHKBYDATE(long firmCode, DateTime date, bool erpn, bool dpa, RTFDocRoute route, bool smkor)
		{
			Db.Execute("UPDATE REGSTATCNT SET " + (smkor ? "CHKBYDATESMKOR" : "CHKBYDATE") + " = @p3 WHERE IDORG = @p0 AND REGDATE = @p1 AND ISFILL = @p2",
				firmCode, date.Date, (int)route, DateTime.Now);
		}

		/// <summary>Marks the day's part as checked by list now.</summary>
		public void UpdateCHKBYLIST(long firmCode, DateTime date, bool erpn, bool dpa, RTFDocRoute route)
		{
			Db.Execute("UPDATE REGSTATCNT SET CHKBYLIST = @p3 WHERE IDORG = @p0 AND REGDATE = @p1 AND ISFILL = @p2", firmCode, date.Date, (int)route, DateTime.Now);
		}
	}
}
