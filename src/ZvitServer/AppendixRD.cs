using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// Files appended to documents (RDAPPENDIX): the file, its signed form (SIGNDATA), the PDF copy of the
	/// document (ISPDF) and the state the file was stored in. A file not bound to a card (CARDCODE 0) is
	/// kept as the record of a rejected import.
	/// </summary>
	public class AppendixRD : IAppendixRD
	{
		private static DMF.Storage.SQLKeeper.SQLKeeper Db => StartupConnect.Db;

		public long AddFile(long firmCode, RtfAppendixe appendix, FileStatuses status = FileStatuses.None)
		{
			long code = Db.NextId("RDAPPENDIX");
			Db.Execute("INSERT INTO RDAPPENDIX (CODE, CARDCODE, IDORG, FILENAME, DATA, SIGNDATA, CADES, ISPDF, IMPDATE, APTYPE, BATCH, STATUS) " +
				"VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)",
				code, appendix.CardCode, firmCode, appendix.FileName, appendix.Data, appendix.Sign?.DataWithSign, appendix.CadesUsed ? 1 : 0,
				appendix.IsPDF ? 1 : 0, DateTime.Now, (int)appendix.AppendixType, appendix.Batch, (int)status);
			appendix.Code = code;
			return code;
		}

		/// <summary>Removes the card's files; the signed ones stay unless <paramref name="withSigned"/>.</summary>
		public void DeleteAllApendixes(long cardCode, bool withSigned)
		{
			Db.Execute("DELETE FROM RDAPPENDIX WHERE CARDCODE = @p0" + (withSigned ? "" : " AND SIGNDATA IS NULL"), cardCode);
		}

		public bool DeleteAppendix(long code) => Db.Execute("DELETE FROM RDAPPENDIX WHERE CODE = @p0", code) > 0;

		public IEnumerable<RtfAppendixe> GetAppendixesForDoc(long cardCode) => Read("CARDCODE = @p0", cardCode, true, true);

		public AppendixeCollection GetAppendixesForDoc(GetAppendixParam param) => Read("CARDCODE = @p0", param.CardCode, param.WithData, param.WithSignData);

		public RtfAppendixe GetAppendixForCode(long code) => Read("CODE = @p0", code, true, true).FirstOrDefault();

		public long GetAttachmentsSize(long cardCode) => Db.Scalar<long>("SELECT COALESCE(SUM(OCTET_LENGTH(DATA)), 0) FROM RDAPPENDIX WHERE CARDCODE = @p0", cardCode);

		/// <summary>The card the file of this name is appended to; 0 when there is none.</summary>
		public long GetCardCodeByName(string fileName) => Db.Scalar<long>("SELECT MAX(CARDCODE) FROM RDAPPENDIX WHERE FILENAME = @p0", fileName);

		/// <summary>Stores the signed form of the file (the signed PDF copy when <paramref name="isPdf"/>).</summary>
		public void UpdateSignFile(RtfSign sign, bool isPdf)
		{
			Db.Execute("UPDATE RDAPPENDIX SET SIGNDATA = @p1, ISPDF = @p2 WHERE CODE = @p0", sign.AppendixCode, sign.DataWithSign, isPdf ? 1 : 0);
		}

		private static AppendixeCollection Read(string where, long key, bool withData, bool withSign)
		{
			var result = new AppendixeCollection();
			foreach (DataRow r in Db.Select("SELECT CODE, CARDCODE, IDORG, FILENAME, CADES, ISPDF, IMPDATE, APTYPE, BATCH" + (withData ? ", DATA" : "") +
				(withSign ? ", SIGNDATA" : "") + " FROM RDAPPENDIX WHERE " + where + " ORDER BY CODE", key).Rows)
			{
				long code = Convert.ToInt64(r["CODE"]);
				result.Add(new RtfAppendixe
				{
					Code = code,
					CardCode = r.IsNull("CARDCODE") ? 0 : Convert.ToInt64(r["CARDCODE"]),
					IdOrg = r.IsNull("IDORG") ? 0 : Convert.ToInt64(r["IDORG"]),
					FileName = r["FILENAME"] as string,
					Data = withData ? r["DATA"] as byte[] : null,
					Sign = withSign && !r.IsNull("SIGNDATA") ? new RtfSign(code) { DataWithSign = (byte[])r["SIGNDATA"] } : null,
					CadesUsed = !r.IsNull("CADES") && Convert.ToInt32(r["CADES"]) != 0,
					IsPDF = !r.IsNull("ISPDF") && Convert.ToInt32(r["ISPDF"]) != 0,
					ImpDate = r.IsNull("IMPDATE") ? DateTime.MinValue : (DateTime)r["IMPDATE"],
					AppendixType = (AppendixType)(r.IsNull("APTYPE") ? 0 : Convert.ToInt32(r["APTYPE"])),
					Batch = r.IsNull("BATCH") ? 0 : Convert.ToInt32(r["BATCH"])
				});
			}
			return result;
		}
	}
}
