using DMF.Config;
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// Archived cards: an archived card stays in CARD (its primary document in RDCARD) and is listed in CARDHISTORY
	/// with the identifier of the archive that holds it.
	/// </summary>
	public class RDHistory : IRDHistory
	{
		private const string Columns = "C.CODE, C.FLAGS, C.INTRASH, C.INTRASHDATE, C.PERDATE, C.PERTYPE, C.FORM, C.IDORG, C.MODUSER, C.DOC_OUTID, C.FORMNAME, C.DOCID";

		public string GetARCH_IDENTForDocument(long cardCode)
		{
			return StartupConnect.Db.Scalar<string>("SELECT ARCH_IDENT FROM CARDHISTORY WHERE CARDCODE = @p0", cardCode);
		}

		public RepDS.CARDDataTable GetCard_History(long cardCode)
		{
			return StartupConnect.Db.Fill(new RepDS.CARDDataTable(), "SELECT " + Columns + ", C.CHARCODE FROM CARD C JOIN CARDHISTORY H ON H.CARDCODE = C.CODE WHERE C.CODE = @p0", cardCode);
		}

		/// <summary>The archived primary document's card, under its template's code.</summary>
		public RepDS.CARDDataTable GetRDCard_History(long cardCode)
		{
			return StartupConnect.Db.Fill(new RepDS.CARDDataTable(), "SELECT " + Columns + ", COALESCE(R.CHARCODE, C.CHARCODE) AS CHARCODE FROM CARD C JOIN CARDHISTORY H ON H.CARDCODE = C.CODE " +
				"JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE C.CODE = @p0 ORDER BY R.CODE LIMIT 1", cardCode);
		}

		/// <summary>An archived invoice keeps its statuses as the others do.</summary>
		public void GetNaklSendStatuses(long cardCode, long formCode, ref int operType, ref int status)
		{
			DMFEnvironment.GetObject<INakl>().GetNaklSendStatuses(cardCode, null, out operType, out status);
		}

		/// <summary>Whether the card is archived; <paramref name="isRDCard"/>: it is a primary document's.</summary>
		public bool IsCardHistory(long cardCode, out bool isRDCard)
		{
			var t = StartupConnect.Db.Select("SELECT (SELECT COUNT(*) FROM RDCARD WHERE CARDCODE = H.CARDCODE) AS RD FROM CARDHISTORY H WHERE H.CARDCODE = @p0", cardCode);
			isRDCard = t.Rows.Count > 0 && System.Convert.ToInt64(t.Rows[0]["RD"]) > 0;
			return t.Rows.Count > 0;
		}
	}
}
