// Stand-in for the native crypto library's key token identifier (see UniCryptWrapper.cs).
using System;

namespace ZvitInterface.UniCrypt
{
	/// <summary>Identifies a key token, or the key depository when IsDepository is set.</summary>
	[Serializable]
	public class UADongleId
	{
		public string ProviderName { get; set; }
		public string TokenSerialNumber { get; set; }
		public bool UseNamedKeys { get; set; }
		public bool IsDepository { get; set; }
		public bool IsPUMB { get; set; }

		public static UADongleId FromInfo(UADonglesTokenInfo info) =>
			new UADongleId { ProviderName = info.ProviderName, TokenSerialNumber = info.TokenSerialNumber, UseNamedKeys = info.NamedKeys };
	}
}
