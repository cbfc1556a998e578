using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// Queries to the tax service about the registration of the organisation's tax invoices. Each is a new document
	/// of the query form of its kind (<see cref="GovQry.GetCurrentFormCodeForType"/>) whose body names the day asked
	/// about (HDATE, with HERPN and HDPA marking the registers asked) or lists the invoices asked about, a row each
	/// (T1RXXXXG1 number, T1RXXXXG2 date, T1RXXXXG3 the counterparty's tax number).
	/// </summary>
	public partial class Reps
	{
		/// <summary>
		/// The organisation's documents are kept as their files, whose tables are already real tables: there is
		/// nothing to convert.
		/// </summary>
		public void ConvertToRealTable(long formCode, long firmCode)
		{
		}

		/// <summary>A query about the day (its counters name it as the day's query); 0 with the reason when the kind has no form.</summary>
		public (long, string) GetRequestByDate(DateTime date, long firmCode, long idUser, bool isFirmJur, bool fill, bool erpn, bool dpa, ref string messageErr, bool isSMKOR)
		{
			long card = NewQuery(isSMKOR ? RptQueryType.SMKORByList : RptQueryType.ReceiveUnlocked, firmCode, idUser, isFirmJur, ref messageErr, body =>
			{
				Add(body, "HDATE", date.ToString("ddMMyyyy"), 0);
				Add(body, "HERPN", erpn ? "1" : "", 0);
				Add(body, "HDPA", dpa ? "1" : "", 0);
			});
			if (card > 0 && !isSMKOR)
				Db.Execute("UPDATE REGSTATCNT SET REQCODE = @p2 WHERE IDORG = @p0 AND REGDATE = @p1", firmCode, date.Date, card);
			return (card, messageErr);
		}

		/// <summary>For each answer to a query about a day, a query listing the organisation's invoices of that day.</summary>
		public List<long> GetRequestByExistReqAnswer(List<long> codes, long firmCode, long idUser, bool isFirmJur)
		{
			var result = new List<long>();
			string messageErr = null;
			foreach (DataRow day in Db.Select("SELECT DISTINCT REGDATE FROM REGSTATCNT WHERE IDORG = @p0 AND ANSWERCODE = ANY(@p1) ORDER BY REGDATE", firmCode, codes.ToArray()).Rows)
			{
				DateTime date = Convert.ToDateTime(day["REGDATE"]);
				List<long> invoices = Codes("SELECT C.CODE FROM CARD C JOIN NAKL N ON N.CARDCODE = C.CODE WHERE C.IDORG = @p0 AND C.DOCDATE >= @p1 AND C.DOCDATE < @p2 AND COALESCE(C.INTRASH, 0) = 0 ORDER BY C.CODE",
					firmCode, date, date.AddDays(1));
				long card = invoices.Count == 0 ? 0 : NewInvoiceQuery(RptQueryType.ReceiveUnlocked, invoices, firmCode, idUser, isFirmJur, ref messageErr);
				if (card > 0)
					result.Add(card);
			}
			return result;
		}

		/// <summary>
		/// A query of the kind listing the invoices of the days that have an answer to their state query (SMKOR), unless
		/// one of the kind was made since the last such answer (within <paramref name="timeInterval"/> hours, when given):
		/// then the information is actual and there is none.
		/// </summary>
		public List<long> GetRequestByExistAnswerSMKOR(long firmCode, long idUser, bool isFirmJur, int qryType, int timeInterval, out bool isActual)
		{
			long form = ObjHelper.GetGovQry.GetCurrentFormCodeForType(qryType, isFirmJur);
			DateTime? answered = Db.Scalar<DateTime?>("SELECT MAX(A.CREATEDATE) FROM REGSTATCNT S JOIN CARD A ON A.CODE = S.ANSWERCODESMKOR WHERE S.IDORG = @p0", firmCode);
			DateTime? asked = Db.Scalar<DateTime?>("SELECT MAX(DATEBEG) FROM GOVQRY WHERE IDORG = @p0 AND FORM = @p1", firmCode, form);
			isActual = asked != null && asked >= answered && (timeInterval <= 0 || asked > DateTime.Now.AddHours(-timeInterval));
			List<long> invoices = isActual ? new List<long>() : Codes("SELECT DISTINCT C.CODE FROM CARD C JOIN NAKL N ON N.CARDCODE = C.CODE JOIN REGSTATCNT S ON S.IDORG = C.IDORG " +
				"AND C.DOCDATE >= S.REGDATE AND C.DOCDATE < S.REGDATE + 1 WHERE S.IDORG = @p0 AND S.ANSWERCODESMKOR IS NOT NULL AND COALESCE(C.INTRASH, 0) = 0 ORDER BY C.CODE", firmCode);
			string messageErr = null;
			long card = invoices.Count == 0 ? 0 : NewInvoiceQuery((RptQueryType)qryType, invoices, firmCode, idUser, isFirmJur, ref messageErr);
			return card > 0 ? new List<long> { card } : new List<long>();
		}

		/// <summary>A query about the registration of the invoices: its file, the file's name and the query's card (0 and the reason when the kind has no form).</summary>
		public (byte[], string, long) GetRequestNaklRegInDPAByDoc(List<long> naklCodes, long firmCode, bool isFirmJur, long idUser, bool oper, bool specOwnership, ref string messageErr, ref long gqCode)
		{
			gqCode = NewInvoiceQuery(RptQueryType.ReceiveUnlocked, naklCodes, firmCode, idUser, isFirmJur, ref messageErr);
			if (gqCode <= 0)
				return (null, null, 0);
			ZDocExpItem file = ExportItem(gqCode);
			SaveImpFileName(gqCode, file.FileName);
			return (file.FileBody, file.FileName, gqCode);
		}

		/// <summary>The organisation's answers on risk criteria (forms 12014) received in the period that are linked to none of its invoices.</summary>
		public List<long> GetRiskAnswWithoutNakl(long firmCode, DateTime dateBeg, DateTime dateEnd)
		{
			return Db.Select("SELECT A.CODE, A.FORM FROM CARD A WHERE A.IDORG = @p0 AND COALESCE(A.INTRASH, 0) = 0 AND A.CREATEDATE >= @p1 AND A.CREATEDATE < @p2 " +
				"AND A.FORM IS NOT NULL AND NOT EXISTS (SELECT 1 FROM CARD N WHERE N.CODE = A.IDPARENT) ORDER BY A.CODE", firmCode, dateBeg, dateEnd).Rows.Cast<DataRow>()
				.Where(r => Convert.ToInt64(r["FORM"]).IsGnauRiskAnswerDoc()).Select(r => Convert.ToInt64(r["CODE"])).ToList();
		}

		/// <summary>
		/// One query about the registration of the invoices the answers on risk criteria name (a row an answer, with the
		/// number, date and counterparty its card holds): its file, the file's name and its card; none when there are no answers.
		/// </summary>
		public (byte[], string, long) GetRequestNaklRegInDPAByRiskAnsw(List<long> riskAnswCodes, long firmCode, bool isFirmJur, long idUser, bool oper, bool specOwnership, ref string messageErr, ref long gqCode)
		{
			if (riskAnswCodes == null || riskAnswCodes.Count == 0)
				return (null, messageErr, gqCode = 0);
			return GetRequestNaklRegInDPAByDoc(riskAnswCodes, firmCode, isFirmJur, idUser, oper, specOwnership, ref messageErr, ref gqCode);
		}

		private long NewInvoiceQuery(RptQueryType type, List<long> invoices, long firmCode, long idUser, bool isFirmJur, ref string messageErr)
		{
			DataTable t = Db.Select("SELECT DOCNUM, DOCDATE, PEDRPOU FROM CARD WHERE CODE = ANY(@p0) ORDER BY CODE", invoices.ToArray());
			return NewQuery(type, firmCode, idUser, isFirmJur, ref messageErr, body =>
			{
				int row = 0;
				foreach (DataRow r in t.Rows)
				{
					row++;
					Add(body, "T1RXXXXG1", r["DOCNUM"] as string, row);
					Add(body, "T1RXXXXG2", r.IsNull("DOCDATE") ? "" : Convert.ToDateTime(r["DOCDATE"]).ToString("ddMMyyyy"), row);
					Add(body, "T1RXXXXG3", r["PEDRPOU"] as string, row);
				}
			});
		}

		/// <summary>A new document of the query form of the kind, its body filled by <paramref name="fill"/>; 0 with the reason when the kind has no form.</summary>
		private long NewQuery(RptQueryType type, long firmCode, long idUser, bool isFirmJur, ref string messageErr, Action<XmlElement> fill)
		{
			long form = ObjHelper.GetGovQry.GetCurrentFormCodeForType((int)type, isFirmJur);
			if (form == 0)
			{
				messageErr = "Не знайдено форму запиту до ДПС";
				return 0;
			}
			long card = CreateDocument(new DocCrtParam { IDOrg = firmCode, CrtUserId = idUser, FormCode = form, PerDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), PerType = EPeriodType.Month, MoveType = DocMoveType.Create });
			XmlDocument xml = Declar(Db.Scalar("SELECT DOCDATA FROM CARD WHERE CODE = @p0", card) as byte[]);
			fill((XmlElement)xml.SelectSingleNode("/DECLAR/DECLARBODY"));
			using (var ms = new MemoryStream())
			{
				xml.Save(ms);
				Db.Execute("UPDATE CARD SET DOCDATA = @p1 WHERE CODE = @p0", card, ms.ToArray());
			}
			return card;
		}

		private static void Add(XmlElement body, string name, string value, int row)
		{
			XmlElement e = (XmlElement)body.AppendChild(body.OwnerDocument.CreateElement(name));
			e.InnerText = value ?? "";
			if (row > 0)
				e.SetAttribute("ROWNUM", row.ToString());
		}
	}
}
