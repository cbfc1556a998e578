using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.ExeCryptor;

namespace ZvitServer
{
	/// <summary>
	/// The partners as PartnerInfo, their contacts, licence states and the checks of senders.
	/// </summary>
	public partial class Partner
	{
		private const int AutoGroupNum = 99999;

		private static PartnerInfo ToInfo(DataRow row)
		{
			string Str(string column) => row.IsNull(column) ? null : row[column].ToString();
			var p = new PartnerInfo(Str("NUM"), Str("INDTAXNUM"))
			{
				PartnerId = Convert.ToInt64(row["CODE"]),
				Dept = Str("DEPT"),
				CodeNds = Str("CODENDS"),
				Altered = Str("ALTERED") == "1",
				UpdateDate = row.IsNull("LASTCH") ? (DateTime?)null : (DateTime)row["LASTCH"],
				QryStt = row.IsNull("QRYSTT") ? PartnerQryStatus.Ok : (PartnerQryStatus)Convert.ToInt32(row["QRYSTT"]),
				DateFrom = row.IsNull("DATEFROM") ? (DateTime?)null : (DateTime)row["DATEFROM"],
				SyncStatus = row.IsNull("SYNCSTT") ? PartnerSyncResult.Ok : (PartnerSyncResult)Convert.ToInt32(row["SYNCSTT"]),
			};
			p[PartnerField.EDRPOU] = p.EDRPOU;
			p[PartnerField.Name] = Str("SHORTNAME") ?? Str("NAME");
			p[PartnerField.ShortName] = Str("SHORTNAME");
			p[PartnerField.FullName] = Str("NAME");
			p[PartnerField.Address] = Str("ADR");
			return p;
		}

		/// <summary>
		/// The organisation's partners with the code (or, without one, the tax number) and unit; null when
		/// there is none.
		/// </summary>
		public PartnerInfo[] GetPartnerInfo(long firmCode, string edrpou, string dept, string ipn = null)
		{
			DataTable found = string.IsNullOrEmpty(edrpou)
				? Db.Select(OfOrg + "AND P.INDTAXNUM = @p1 AND COALESCE(P.DEPT, '') = @p2 ORDER BY P.CODE", firmCode, ipn, dept ?? "")
				: Db.Select(OfOrg + "AND P.NUM = @p1 AND COALESCE(P.DEPT, '') = @p2 ORDER BY P.CODE", firmCode, edrpou, dept ?? "");
			return found.Rows.Count == 0 ? null : found.Rows.Cast<DataRow>().Select(ToInfo).ToArray();
		}

		/// <summary>The partner's record in force at the date: the book keeps one record a partner, its current one.</summary>
		public PartnerInfo GetPartnerInfoFromHistory(long partnerCode, DateTime date)
		{
			DataTable found = Db.Select("SELECT * FROM HBPARTNER WHERE CODE = @p0", partnerCode);
			return found.Rows.Count == 0 ? null : ToInfo(found.Rows[0]);
		}

		/// <summary>Codes for <paramref name="count"/> partners about to be added.</summary>
		public long[] GetPartnerCodesRgn(int count)
		{
			return Db.Select("SELECT nextval('GEN_HBPARTNER') FROM generate_series(1, @p0)", count).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToArray();
		}

		/// <summary>Sets the column (of HBPARTNER) of each partner to its value.</summary>
		public void UpdatePartnerColumn(Dictionary<long, object> values, string column, Type columnType)
		{
			if (!Db.Columns("HBPARTNER").Contains(column))
				throw new ArgumentException("Unknown column of HBPARTNER " + column, nameof(column));
			foreach (var pair in values)
				Db.Execute("UPDATE HBPARTNER SET " + column + " = @p1 WHERE CODE = @p0", pair.Key,
					pair.Value == null || pair.Value == DBNull.Value ? null : Convert.ChangeType(pair.Value, columnType));
		}

		/// <summary>
		/// The sender of a message (known by its certificate) in the organisation's book: added to the group of
		/// the partners added automatically when absent, its tax numbers updated when they are given.
		/// </summary>
		public void CheckPartner(string edrpou, string dept, string name, long firmCode, string ipn, string codeNds)
		{
			PartnerDS ds = GetPartnerDSByEDRPOU(edrpou, dept, firmCode);
			PartnerDS.HBPARTNERONERow row;
			if (ds.HBPARTNERONE.Count > 0)
				row = ds.HBPARTNERONE[0];
			else
			{
				row = ds.HBPARTNERONE.NewHBPARTNERONERow();
				row.IDPARTNERGRP = AutoGroup(firmCode);
				row.NUM = edrpou;
				row["DEPT"] = string.IsNullOrEmpty(dept) ? (object)DBNull.Value : dept;
				row.NAME = name;
				row.SHORTNAME = name;
				ds.HBPARTNERONE.AddHBPARTNERONERow(row);
			}
			if (!string.IsNullOrEmpty(ipn))
				row.INDTAXNUM = ipn;
			if (!string.IsNullOrEmpty(codeNds))
				row.CODENDS = codeNds;
			Db.Save(ds.HBPARTNERONE, "HBPARTNER");
		}

		/// <summary>The organisation's group of partners added automatically (NUM 99999), made when missing.</summary>
		private static long AutoGroup(long firmCode)
		{
			long code = Db.Scalar<long>("SELECT CODE FROM HBPARTNERGRP WHERE IDORG = @p0 AND NUM = @p1 ORDER BY CODE LIMIT 1", firmCode, AutoGroupNum);
			if (code > 0)
				return code;
			var groups = new PartnerDS.HBPARTNERGRPDataTable();
			PartnerDS.HBPARTNERGRPRow grp = groups.NewHBPARTNERGRPRow();
			grp.IDORG = firmCode;
			grp.NUM = AutoGroupNum;
			grp.NAME = ZvitInterface.Properties.Resources.AutoCreated;
			groups.AddHBPARTNERGRPRow(grp);
			Db.Save(groups, "HBPARTNERGRP");
			return grp.CODE;
		}

		/// <summary>The e-mail addresses of the partner's entries in the organisation's address book.</summary>
		public List<SpecOpWebDocContact> GetPartnerContacts(long firmCode, string edrpou, string dept, bool onlyActive)
		{
			return Db.Select("SELECT RCVEMAIL FROM ADDRBOOK WHERE RCVORG = @p0 AND RCVTYPE = @p1 AND RCVPARENT = @p2 AND (COALESCE(@p3, '') = '' OR RCVDEPT = @p3) ORDER BY CODE",
					firmCode, (short)MailAddrType.Contragent, edrpou, dept ?? "").Rows.Cast<DataRow>()
				.SelectMany(r => (r["RCVEMAIL"] as string ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
				.Distinct(StringComparer.OrdinalIgnoreCase).Select(e => new SpecOpWebDocContact { EMail = e }).ToList();
		}

		/// <summary>The end of the licence (HBPARTNER.LICDATE, DateTime.MinValue: none) of the organisation's partners checked so far.</summary>
		public Dictionary<string, DateTime> GetPartnerLicStates(long firmCode)
		{
			var result = new Dictionary<string, DateTime>();
			foreach (DataRow row in Db.Select(OfOrg + "AND P.LICDATE IS NOT NULL ORDER BY P.LICDATE", firmCode).Rows)
				result[row["NUM"].ToString()] = (DateTime)row["LICDATE"];
			return result;
		}

		/// <summary>
		/// Asks the licence server for the partners' licences (kept as HBPARTNER.LICDATE when <paramref name="save"/>);
		/// the partners without a licence in force.
		/// </summary>
		public List<PartnerInfo> UpdatePartnerLicStatuses(List<PartnerInfo> partners, long idUser, bool save)
		{
			ILicences licences = DMFEnvironment.GetObject<ILicences>();
			var unlicensed = new List<PartnerInfo>();
			foreach (PartnerInfo p in partners)
			{
				string edrpou = p.EDRPOU ?? p[PartnerField.EDRPOU], dept = p.Dept ?? p[PartnerField.Dept] ?? "";
				LicList list = licences.GetLicList(idUser, edrpou, dept, false, false, "");
				DateTime end = (list ?? new LicList()).Values.Where(l => l.IsDateValid).SelectMany(l => l.SubSysEndDates.Values).DefaultIfEmpty(DateTime.MinValue).Max();
				if (end < DateTime.Today)
					unlicensed.Add(p);
				if (save)
					Db.Execute("UPDATE HBPARTNER SET LICDATE = @p2 WHERE NUM = @p0 AND COALESCE(DEPT, '') = @p1", edrpou, dept, end);
			}
			return unlicensed;
		}
	}
}
