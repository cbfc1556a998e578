// Stand-in for the licence server (ILicences): it issues no licence, so every organisation's list is empty.
using ZvitInterface;
using ZvitInterface.ExeCryptor;

namespace Hosts
{
	public class LicenceServer : ILicences
	{
		public LicList GetLicList(long idUser, string edrpou, string dept, bool dynamicMode, bool withExpired, string prgCode)
		{
			return new LicList();
		}
	}
}
