using System.Data;
using System.Linq;
using ZvitInterface;
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	/// <summary>
	/// Who signs the documents of a subsystem, in order (SIGNSETTINGS: the sign state and its signers' codes
	/// separated by commas, per organisation, subsystem and route; route 0 serves every route).
	/// </summary>
	public class RTFSignSettings : IRTFSignSettings
	{
		public SignInfo[] GetDocSignSettingsForAutoProc(long firmCode, ZFormPartSubSys subSystem, RTFDocRoute route)
		{
			DataTable rows = StartupConnect.Db.Select("SELECT * FROM SIGNSETTINGS WHERE IDORG = @p0 AND SUBSYS = @p1 AND ROUTE IN (0, @p2) ORDER BY POS",
				firmCode, (int)subSystem, (int)route);
			return rows.Rows.Cast<DataRow>().Where(r => r.IsNull("DISABLEAUTOPROC") || (int)r["DISABLEAUTOPROC"] == 0)
				.Select(r => new SignInfo((DocSignState)(int)r["SIGNSTATE"], r.IsNull("SIGNERS") ? new string[0] : ((string)r["SIGNERS"]).Split(','))
				{
					Name = r["NAME"] as string,
					SendEmail = !r.IsNull("SENDEMAIL") && (int)r["SENDEMAIL"] != 0,
					SaveNextStt = !r.IsNull("SAVENEXTSTT") && (int)r["SAVENEXTSTT"] != 0
				}).ToArray();
		}
	}
}
