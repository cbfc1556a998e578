using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The contract reference books (HBPCTTYP, HBOPTYP, HBOPINTERVALTYP): the rows of the legislation in force
	/// and those of every legislation (LAW empty).
	/// </summary>
	public class Pct : IPct
	{
		private static T Fill<T>(T table, int law) where T : System.Data.DataTable
		{
			return StartupConnect.Db.Fill(table, "SELECT CODE, NAME FROM " + table.TableName + " WHERE LAW IS NULL OR LAW = @p0 ORDER BY CODE", law);
		}

		public PctDS.HBOPINTERVALTYPDataTable GetPctOpIntervalTypes(int law) => Fill(new PctDS.HBOPINTERVALTYPDataTable(), law);

		public PctDS.HBOPTYPDataTable GetPctOpTypes(int law) => Fill(new PctDS.HBOPTYPDataTable(), law);

		public PctDS.HBPCTTYPDataTable GetPctTypes(int law) => Fill(new PctDS.HBPCTTYPDataTable(), law);
	}
}
