using System;
using System.Collections.Generic;
using System.Data;
using ZvitInterface.DocFlow;

namespace ZvitServer
{
	/// <summary>
	/// Parameters of the document flow and its reference lists. Members not written yet are in DFDocParams.Pending.cs.
	/// </summary>
	public partial class DFDocParams : IDFDocParams
	{
		/// <summary>A reference list of the organisation, code to name: DEPTS are its departments (HBDEPART).</summary>
		public Dictionary<long, string> GetSprValues(string sprName, int firmCode)
		{
			if (sprName != "DEPTS")
				throw new ArgumentException("Unknown reference list " + sprName, nameof(sprName));
			var result = new Dictionary<long, string>();
			foreach (DataRow row in StartupConnect.Db.Select("SELECT CODE, NAME FROM HBDEPART WHERE IDORG = @p0 ORDER BY CODE", (long)firmCode).Rows)
				result[Convert.ToInt64(row["CODE"])] = row["NAME"] as string;
			return result;
		}
	}
}
