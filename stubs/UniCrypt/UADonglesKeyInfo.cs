// Stand-in for the native crypto library's key-on-token structure (see UniCryptWrapper.cs).
namespace ZvitInterface.UniCrypt
{
	public struct UADonglesKeyInfo
	{
		public string keyId;
	}
}
