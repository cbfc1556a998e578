// Stand-in for the native crypto library's key usage flags (see UniCryptWrapper.cs).
using System;

namespace ZvitInterface.UniCrypt
{
	/// <summary>Key usage of a certificate, with the X.509 bit values.</summary>
	[Flags]
	public enum KeyUsage
	{
		KeyAgreement = 0x08,
		DataEncipherment = 0x10,
		KeyEncipherment = 0x20,
		DigitalSignature = 0x80
	}
}
