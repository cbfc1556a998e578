// Stand-in for the error-condition constants of the native crypto library wrapper (see UniCryptWrapper.cs).
namespace ZvitInterface.UniCrypt
{
	/// <summary>Integer result codes of the wrapper's buffer calls.</summary>
	public static class USCErrCond
	{
		public const int S_OK = (int) CryptErrors.OK;
	}
}
