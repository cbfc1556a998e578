using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The history of the organisation's card (ORGHISTORY): the records sent with the card or received from
	/// the central reference book, and the records still to send to it.
	/// </summary>
	public partial class Org
	{
		/// <summary>
		/// One CONTRINFO package (as the card's) for each record of the organisation not sent nor received yet,
		/// or for each of <paramref name="history"/> when given.
		/// </summary>
		public List<byte[]> GetOrgHistoryPackage(long firmCode, OrgDS.ORGHISTORYDataTable history)
		{
			DataTable rows = history == null
				? Db.Select("SELECT * FROM ORGHISTORY WHERE IDORG = @p0 AND COALESCE(SENT, 0) = 0 AND COALESCE(RECEIVED, 0) = 0 ORDER BY CODE", firmCode)
				: Db.Select("SELECT * FROM ORGHISTORY WHERE IDORG = @p0 AND CODE = ANY(@p1) ORDER BY CODE", firmCode, history.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["CODE"])).ToArray());
			var packs = new List<byte[]>();
			foreach (DataRow row in rows.Rows)
				using (var stream = new MemoryStream())
				{
					using (XmlWriter xw = new XmlTextWriter(stream, Encoding.GetEncoding(1251)))
					{
						xw.WriteStartDocument();
						xw.WriteStartElement("CONTRINFO");
						foreach (var (element, column) in new[] { ("EDRPOU", "EDRPOU"), ("KS", "KS"), ("DEPT", "DEPT"), ("LONGNAME", "NAME"), ("SHORTNAME", "NAME"), ("INDTAXNUM", "INDTAXNUM") })
							xw.WriteElementString(element, row[column] as string ?? (row.IsNull(column) ? null : row[column].ToString()));
						xw.WriteStartElement("ADR");
						xw.WriteElementString("FULLADDR", row["FULLADDR"] as string);
						xw.WriteElementString("TEL", row["TEL"] as string);
						xw.WriteEndElement();
						xw.WriteElementString("DATEFROM", (row.IsNull("DATEFROM") ? DateTime.Today : (DateTime)row["DATEFROM"]).ToShortDateString());
						xw.WriteEndElement();
						xw.WriteEndDocument();
					}
					packs.Add(stream.ToArray());
				}
			return packs;
		}

		public void SetOrgHistorySent(long firmCode)
		{
			Db.Execute("UPDATE ORGHISTORY SET SENT = 1 WHERE IDORG = @p0 AND COALESCE(RECEIVED, 0) = 0", firmCode);
		}

		/// <summary>
		/// Keeps the records as the organisation's history: sent with its card, or <paramref name="received"/>
		/// from the central reference book. With <paramref name="replace"/> a record of the same date takes the
		/// place of the stored one; a current record (CurrentRecord) makes the others not current.
		/// </summary>
		public void UpdateOrgHistory(List<PartnerInfo> partners, long firmCode, bool received, bool replace)
		{
			foreach (PartnerInfo p in partners)
			{
				DateTime dateFrom = (p.DateFrom ?? DateTime.Today).Date;
				if (replace)
					Db.Execute("DELETE FROM ORGHISTORY WHERE IDORG = @p0 AND DATEFROM = @p1", firmCode, dateFrom);
				if (p.CurrentRecord)
					Db.Execute("UPDATE ORGHISTORY SET CURRENTREC = 0 WHERE IDORG = @p0", firmCode);
				Db.Execute("INSERT INTO ORGHISTORY (IDORG, EDRPOU, DEPT, NAME, INDTAXNUM, KS, FULLADDR, TEL, DATEFROM, ADDDATE, CURRENTREC, SENT, RECEIVED) " +
					"VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12)",
					firmCode, p.EDRPOU, p.Dept, p[PartnerField.LONGNAME] ?? p.Name ?? p.ShotName, p.IPN, p.KS, p[PartnerField.FULLADDR], p[PartnerField.TEL],
					dateFrom, p.AddDate ?? DateTime.Now, p.CurrentRecord ? 1 : 0, received ? 0 : 1, received ? 1 : 0);
			}
		}
	}
}
