using System.Linq;
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The reports of an organisation that automatic processing sends to the state bodies: its cards that are
	/// neither tax invoices nor primary documents, of the period, not in the trash, not sent yet (a send status
	/// before Sent, a manual signature's, or DocWrFl that RepSender signs), heading their packets (the members
	/// counted in CHILD_COUNT), with the notation when asked.
	/// </summary>
	public class CorrespodenceJournal : ICorrespodenceJournal
	{
		public RepDS.AutoProcRstDataTable GetAutoProcRst(AutoProcRepParams param)
		{
			var rows = StartupConnect.Db.Fill(new RepDS.AutoProcRstDataTable(), "SELECT C.CODE AS CARDCODE, C.FORM, COALESCE(F.PART, 0) AS PART, C.FORMNAME AS DOCNAME, " +
				"(SELECT COUNT(*) FROM CARD K WHERE K.IDPARENT = C.CODE AND COALESCE(K.INTRASH, 0) = 0)::INTEGER AS CHILD_COUNT FROM CARD C LEFT JOIN FORMS F ON F.CODE = C.FORM " +
				"WHERE C.IDORG = @p0 AND COALESCE(C.INTRASH, 0) = 0 AND COALESCE(C.IDPARENT, 0) = 0 AND (COALESCE(C.SENDSTT, 0) < @p1 OR C.SENDSTT BETWEEN @p6 AND @p7 OR C.SENDSTT = @p8) " +
				"AND NOT EXISTS (SELECT 1 FROM RDCARD R WHERE R.CARDCODE = C.CODE) AND (@p2::TIMESTAMP IS NULL OR C.PERDATE >= @p2) AND (@p3::TIMESTAMP IS NULL OR C.PERDATE <= @p3) " +
				"AND (NOT @p4 OR C.NOTATION = @p5) ORDER BY C.CODE",
				param.IdOrg, (int)DocSendStt.Sent, param.DateStart, param.DateEnd, param.CheckNotation, param.Notation ?? "",
				(int)DocSendStt.DMSignManual, (int)DocSendStt.StampSignManual, (int)DocSendStt.DocWrFl);
			foreach (var row in rows.Where(r => r.FORM.IsNaklForm()).ToList())
				rows.Rows.Remove(row);
			return rows;
		}
	}
}
