using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using DMF.Storage.SQLKeeper;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The organisation's queries to the tax service (GOVQRY, one row a query card): their form, period, when sent and
	/// under which file, when the invoices were asked about. The form of each kind of query is the one the forms
	/// reference book marks with the kind (FORMS.QRYTYPE). A query's answers are the cards whose parent it is.
	/// </summary>
	public class GovQry : IGovQry
	{
		private static SQLKeeper Db => StartupConnect.Db;

		public void InsertQry(int firmCode, ZFormPart formPart, DateTime? dateBeg, DateTime? dateEnd, DateTime? sendDate, string notes, long? cardCode, string fileName, long formCode)
		{
			Db.Execute("INSERT INTO GOVQRY (CODE, IDORG, CARDCODE, FORM, FORMPART, DATEBEG, DATEEND, SNDDATE, NOTES, FILENAME) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
				Db.NextId("GOVQRY"), (long)firmCode, cardCode, formCode, (int)formPart, dateBeg, dateEnd, sendDate, notes, fileName);
		}

		/// <summary>Records the file the query went under (a query sent without a row of its own gets one).</summary>
		public void AfterSendQry(long firmCode, long cardCode, long formCode, string fileName)
		{
			if (Db.Execute("UPDATE GOVQRY SET FILENAME = @p1, SNDDATE = COALESCE(SNDDATE, @p2) WHERE CARDCODE = @p0", cardCode, fileName, DateTime.Now) == 0)
				InsertQry((int)firmCode, ZFormPart.None, DateTime.Now, DateTime.Now, DateTime.Now, null, cardCode, fileName, formCode);
		}

		public void UpdateSndDateByCardCode(long cardCode, DateTime date) => Db.Execute("UPDATE GOVQRY SET SNDDATE = @p1 WHERE CARDCODE = @p0", cardCode, date);

		public void DeleteQryByCardcode(long cardCode) => Db.Execute("DELETE FROM GOVQRY WHERE CARDCODE = @p0", cardCode);

		/// <summary>Records when the query asked about the invoices' registration.</summary>
		public void UpdateNaklAccDateReqInGovQry(long cardCode) => Db.Execute("UPDATE GOVQRY SET ACCDATEREQ = @p1 WHERE CARDCODE = @p0", cardCode, DateTime.Now);

		/// <summary>Records when the query asked about the invoices' state (SMKOR).</summary>
		public void UpdateNaklAccDateReqInGovQrySMKOR(long cardCode) => Db.Execute("UPDATE GOVQRY SET ACCDATEREQSMKOR = @p1 WHERE CARDCODE = @p0", cardCode, DateTime.Now);

		/// <summary>The latest form of the kind of query, for a legal entity (J forms) or a person (F forms); 0 when there is none.</summary>
		public long GetCurrentFormCodeForType(int qryType, bool? isFirmJur)
		{
			return Db.Scalar<long>("SELECT CODE FROM FORMS WHERE QRYTYPE = @p0 AND (@p1::VARCHAR IS NULL OR UPPER(SUBSTRING(CHARCODE, 1, 1)) = @p1) ORDER BY CHARCODE DESC, CODE DESC LIMIT 1",
				qryType, isFirmJur == null ? null : isFirmJur.Value ? "J" : "F");
		}

		/// <summary>
		/// The organisation's registration-limit queries of the form groups (the first six characters of the char
		/// code), sent or answered only when asked, made within the last <paramref name="periodical"/> hours (0: any
		/// time); a query about an account (its field N4) only when the account is one of those given.
		/// </summary>
		public List<RegLimDocItem> GetRegLimQry(long firmCode, bool onlySent, bool onlyAnswered, List<string> accNums, List<string> grpCodes, int periodical)
		{
			DataTable t = Db.Select("SELECT C.CODE, C.FORM, C.CHARCODE, C.SENDSTT, C.DOCDATA, Q.SNDDATE, EXISTS (SELECT 1 FROM CARD A WHERE A.IDPARENT = C.CODE AND COALESCE(A.INTRASH, 0) = 0) AS ANSWERED " +
				"FROM GOVQRY Q JOIN CARD C ON C.CODE = Q.CARDCODE WHERE Q.IDORG = @p0 AND COALESCE(C.INTRASH, 0) = 0 AND UPPER(SUBSTRING(C.CHARCODE, 1, 6)) = ANY(@p1) " +
				"AND (NOT @p2 OR Q.SNDDATE IS NOT NULL) AND (@p3 <= 0 OR C.CREATEDATE >= @p4) ORDER BY C.CODE",
				firmCode, (grpCodes ?? new List<string>()).Select(g => g.ToUpperInvariant()).ToArray(), onlySent, periodical, DateTime.Now.AddHours(-periodical));
			var result = new List<RegLimDocItem>();
			foreach (DataRow r in t.Rows)
			{
				string group = ((string)r["CHARCODE"]).Substring(1, 5);
				var item = new RegLimDocItem
				{
					CardCode = Convert.ToInt64(r["CODE"]),
					FormCode = Convert.ToInt64(r["FORM"]),
					RegLim = group == "13012",
					SendStt = r.IsNull("SENDSTT") ? DocSendStt.None : (DocSendStt)Convert.ToInt32(r["SENDSTT"]),
					SndDate = r["SNDDATE"] as DateTime?,
					Answered = (bool)r["ANSWERED"],
					Accnum = group == "13023" ? Field(r["DOCDATA"] as byte[], "N4") : null
				};
				if ((onlyAnswered && !item.Answered) || (item.Accnum != null && accNums != null && accNums.Count > 0 && !accNums.Contains(item.Accnum)))
					continue;
				result.Add(item);
			}
			return result;
		}

		/// <summary>A field of the body of a document of the tax format.</summary>
		private static string Field(byte[] declar, string name)
		{
			if (declar == null)
				return null;
			var xml = new XmlDocument();
			try
			{
				using (var ms = new MemoryStream(declar))
					xml.Load(ms);
			}
			catch (XmlException)
			{
				return null;
			}
			string value = xml.SelectSingleNode("/DECLAR/DECLARBODY/" + name)?.InnerText.Trim();
			return string.IsNullOrEmpty(value) ? null : value;
		}
	}
}
