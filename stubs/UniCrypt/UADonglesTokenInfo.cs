// Stand-in for the native crypto library's key token structure (see UniCryptWrapper.cs).
namespace ZvitInterface.UniCrypt
{
	public struct UADonglesTokenInfo
	{
		public string ProviderName;
		public string TokenSerialNumber;
		/// <summary>The token finds keys by name (key identifier) instead of listing them.</summary>
		public bool NamedKeys;

		public bool UseNamedKeys() => NamedKeys;
	}
}
