using System;
using System.Collections.Generic;
using System.Linq;
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The organisations (ORG), their addresses and history (Org.History.cs).
	/// </summary>
	public partial class Org : IOrg
	{
		private static DMF.Storage.SQLKeeper.SQLKeeper Db => StartupConnect.Db;

		public OrgDS GetOrgByCode(long firmCode, bool withHistory = false)
		{
			var ds = new OrgDS();
			ds.EnforceConstraints = false;
			Db.Fill(ds.ORG, "SELECT * FROM ORG WHERE CODE = @p0", firmCode);
			Db.Fill(ds.ORGADR, "SELECT * FROM ORGADR WHERE IDORG = @p0", firmCode);
			if (withHistory)
				Db.Fill(ds.ORGHISTORY, "SELECT * FROM ORGHISTORY WHERE IDORG = @p0", firmCode);
			return ds;
		}

		public OrgDS.ORGDataTable GetOrgInfo(double firmCode, string edrpou)
		{
			return Db.Fill(new OrgDS.ORGDataTable(), "SELECT * FROM ORG WHERE CODE = @p0 OR (@p0 <= 0 AND EDRPOU = @p1)", (long)firmCode, edrpou);
		}

		public long GetOrgCode(string edrpou)
		{
			return Db.Scalar<long>("SELECT MIN(CODE) FROM ORG WHERE EDRPOU = @p0", edrpou);
		}

		/// <summary>The organisations whose main one is this, and theirs in turn.</summary>
		public IEnumerable<long> GetAllChildOrgCodes(long firmCode)
		{
			var result = new List<long>();
			var next = new Queue<long>(new[] { firmCode });
			while (next.Count > 0)
				foreach (System.Data.DataRow row in Db.Select("SELECT CODE FROM ORG WHERE ORGMAIN = @p0 AND CODE <> @p0", next.Dequeue()).Rows)
				{
					long code = Convert.ToInt64(row[0]);
					if (code != firmCode && !result.Contains(code))
					{
						result.Add(code);
						next.Enqueue(code);
					}
				}
			return result;
		}

		public object GetColValueByOrgID(string column, long firmCode)
		{
			return Reps.Fields("ORG", firmCode, new[] { column })[0];
		}

		public object[] GetOrgFieldsByCode(long firmCode, params string[] fields)
		{
			return Reps.Fields("ORG", firmCode, fields);
		}

		public void GetEDRPOUAndDeptByCode(long firmCode, out string edrpou, out string dept)
		{
			object[] v = Reps.Fields("ORG", firmCode, new[] { "EDRPOU", "DEPT" });
			edrpou = v[0] as string;
			dept = v[1] as string;
		}

		public string GetOrgShortName(long firmCode)
		{
			return Db.Scalar<string>("SELECT NAME FROM ORG WHERE CODE = @p0", firmCode);
		}

		public int GetLastFolder(int idUser)
		{
			return Db.Scalar<int>("SELECT LASTFOLDER FROM USERS WHERE CODE = @p0", idUser);
		}

		public void SetLastFolder(int idUser, int folder)
		{
			Db.Execute("UPDATE USERS SET LASTFOLDER = @p1 WHERE CODE = @p0", idUser, folder);
		}

		public void UpdateOrgParams(Dictionary<string, object> values, long firmCode)
		{
			var cols = Db.Columns("ORG");
			var keys = values.Keys.Where(k => cols.Contains(k) && !k.Equals("CODE", StringComparison.OrdinalIgnoreCase)).ToList();
			if (keys.Count > 0)
				Db.Execute("UPDATE ORG SET " + string.Join(", ", keys.Select((k, i) => k + " = @p" + (i + 1))) + ", SDOSYNC = 0 WHERE CODE = @p0",
					new object[] { firmCode }.Concat(keys.Select(k => values[k] == DBNull.Value ? null : values[k])).ToArray());
		}

		/// <summary>The organisation's code, unit, stamp image (IMGPREDSTAMP) and legal address.</summary>
		public void GetFirmData(long firmCode, out string edrpou, out string dept, out byte[] stamp, out string address)
		{
			object[] v = Reps.Fields("ORG", firmCode, new[] { "EDRPOU", "DEPT", "IMGPREDSTAMP" });
			edrpou = v[0] as string;
			dept = v[1] as string;
			stamp = v[2] as byte[];
			address = Db.Scalar<string>("SELECT FULLORGADR FROM ORGADR WHERE IDORG = @p0 ORDER BY JUR DESC, CODE LIMIT 1", firmCode);
		}

		/// <summary>The short name (else the name) of the organisation's partner with the code.</summary>
		public string GetPartnersShortNameByEDRPOU(long firmCode, string edrpou)
		{
			return Db.Scalar<string>("SELECT COALESCE(NULLIF(P.SHORTNAME, ''), P.NAME) FROM HBPARTNER P JOIN HBPARTNERGRP G ON G.CODE = P.IDPARTNERGRP " +
				"WHERE G.IDORG = @p0 AND P.NUM = @p1 ORDER BY COALESCE(P.DEPT, ''), P.CODE LIMIT 1", firmCode, edrpou);
		}

		/// <summary>The organisation prints its own signature or stamp images (PRINTIMGSIGN, PRINTIMGSTAMP).</summary>
		public bool IsUserImagesUsed(long firmCode)
		{
			return Db.Scalar<int>("SELECT COALESCE(PRINTIMGSIGN, 0) + COALESCE(PRINTIMGSTAMP, 0) FROM ORG WHERE CODE = @p0", firmCode) > 0;
		}

		/// <summary>The organisation's card has not gone to the special operator since its data last changed.</summary>
		public bool NeedToSyncOrgSDO(long firmCode)
		{
			return Db.Scalar<int>("SELECT COUNT(*) FROM ORG WHERE CODE = @p0 AND COALESCE(SDOSYNC, 0) = 0", firmCode) > 0;
		}

		public void SetSyncFlag(long firmCode)
		{
			Db.Execute("UPDATE ORG SET SDOSYNC = 1 WHERE CODE = @p0", firmCode);
		}

		/// <summary>
		/// The program the organisation's exchange through the tax service's postamt is given to (setting
		/// "AllowSwined" of the organisation); empty when it is not given to another one.
		/// </summary>
		public string UpdateAllowSwined(string edrpou, long firmCode, long idUser)
		{
			return Settings.Get("AllowSwined", firmCode) ?? "";
		}
	}
}
