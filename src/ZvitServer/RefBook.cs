using System.Collections.Generic;
using System.Data;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The reference books: their list (HBDICT: number, table, caption) and rows.
	/// </summary>
	public class RefBook : IRefBook
	{
		/// <summary>The organisation's department (HBDEPART) with the code.</summary>
		public DataTable GetDictionaryRowHBDEPART(long firmCode, string deptCode)
		{
			return StartupConnect.Db.Select("SELECT * FROM HBDEPART WHERE IDORG = @p0 AND NUM = @p1", firmCode, deptCode);
		}

		/// <summary>The parameters of the reference book with the number: its table ("dictTableName"); none when it is unknown.</summary>
		public Dictionary<string, string> GetDictParamByCode(int dicId)
		{
			var result = new Dictionary<string, string>();
			string table = StartupConnect.Db.Scalar<string>("SELECT TABLENAME FROM HBDICT WHERE CODE = @p0", dicId);
			if (table != null)
				result["dictTableName"] = table;
			return result;
		}

		/// <summary>
		/// The records of the reference book with the number (its table as HBDICT names it), by number; of a table with IDORG
		/// (such as the departments) only the organisation's; null when the book is unknown.
		/// </summary>
		public DataTable GetDictionaryRows(int dicId, long firmCode)
		{
			Dictionary<string, string> param = GetDictParamByCode(dicId);
			if (!param.TryGetValue("dictTableName", out string table))
				return null;
			bool ofOrg = StartupConnect.Db.Scalar<long>("SELECT COUNT(*) FROM information_schema.columns WHERE table_name = LOWER(@p0) AND column_name = 'idorg'", table) > 0;
			DataTable rows = StartupConnect.Db.Select("SELECT * FROM " + table + (ofOrg ? " WHERE IDORG = @p0" : "") + " ORDER BY 1", firmCode);
			rows.TableName = table;
			return rows;
		}

		/// <summary>The caption of the reference book kept in the table (the table's name when it has none).</summary>
		public string GetDictCaptionByName(string tableName)
		{
			return StartupConnect.Db.Scalar<string>("SELECT CAPTION FROM HBDICT WHERE TABLENAME = @p0 ORDER BY CODE LIMIT 1", tableName) ?? tableName;
		}
	}
}
