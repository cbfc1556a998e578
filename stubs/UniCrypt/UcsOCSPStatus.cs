// Stand-in for the native crypto library's OCSP status codes (see UniCryptWrapper.cs).
namespace ZvitInterface.UniCrypt
{
	public enum UcsOCSPStatus
	{
		GOOD = 0,
		REVOKED = 1,
		UNKNOWN = 2
	}
}
