// Stand-in for the native crypto library wrapper's exception for a missing key token (see UniCryptWrapper.cs).
using System;

namespace ZvitInterface.UniCrypt
{
	/// <summary>The key token that a call needs is not connected.</summary>
	public class TokenNotPresentException : Exception
	{
	}
}
