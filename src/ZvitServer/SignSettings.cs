using System;
using System.Data;
using System.Linq;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The organisation's set of signatures of a subsystem, in order: the sign settings (SIGNSETTINGS) that
	/// serve every route (route 0), as the documents without a route of their own are signed.
	/// </summary>
	public class SignSettings : ISignSettings
	{
		public SignInfo[] GetSignInfoList(long firmCode, ZFormPartSubSys subSystem)
		{
			return StartupConnect.Db.Select("SELECT SIGNSTATE, SIGNERS, NAME, SENDEMAIL, DISABLEAUTOPROC, SAVENEXTSTT FROM SIGNSETTINGS WHERE IDORG = @p0 AND SUBSYS = @p1 AND COALESCE(ROUTE, 0) = 0 ORDER BY POS, CODE",
				firmCode, (int)subSystem).Rows.Cast<DataRow>().Select(r => new SignInfo((DocSignState)Convert.ToInt32(r["SIGNSTATE"]), r.IsNull("SIGNERS") ? new string[0] : ((string)r["SIGNERS"]).Split(','))
				{
					Name = r["NAME"] as string,
					SendEmail = !r.IsNull("SENDEMAIL") && Convert.ToInt32(r["SENDEMAIL"]) != 0,
					DisableAutoProc = !r.IsNull("DISABLEAUTOPROC") && Convert.ToInt32(r["DISABLEAUTOPROC"]) != 0,
					SaveNextStt = !r.IsNull("SAVENEXTSTT") && Convert.ToInt32(r["SAVENEXTSTT"]) != 0
				}).ToArray();
		}
	}
}
