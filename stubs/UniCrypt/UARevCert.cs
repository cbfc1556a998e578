// Stand-in for the native crypto library's certificate revocation structure (see UniCryptWrapper.cs).
using System;

namespace ZvitInterface.UniCrypt
{
	[Serializable]
	public struct UARevCert
	{
	}
}
