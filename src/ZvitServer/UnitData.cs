using System.Collections.Generic;
using DMF.Config;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// Whether a party uses the exchange ("friend"): the special operator knows a certificate of it. A party that
	/// can't be named (no EDRPOU) is not taken for a foe.
	/// </summary>
	public class UnitData : IUnitData
	{
		public bool CheckFriendOrFoe(long idUser, string edrpou, string dept, long cardCode, string nextCheckTime, ref string newNextCheckTime)
		{
			List<byte[]> certs;
			LoadCertResult res = DMFEnvironment.GetObject<ICert>().LoadCertFromInternet(idUser, edrpou, out certs, false);
			return res == LoadCertResult.InvalidParams || certs != null && certs.Count > 0;
		}
	}
}
