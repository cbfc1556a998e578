// Stand-in for the native crypto library's OCSP answer structure (see UniCryptWrapper.cs).
using System;

namespace ZvitInterface.UniCrypt
{
	/// <summary>OCSP status of a signer's certificate: values of UcsOCSPStatus.</summary>
	[Serializable]
	public struct UAOCSPCertInfo
	{
		public int certStatus;
		public int crlReason;
		public DateTime GetRevocationDate;
	}
}
