// Stand-in for the native crypto library's key depository (cloud key storage) state (see UniCryptWrapper.cs).
namespace ZvitInterface.UniCrypt
{
	/// <summary>Key depository: none is reachable here, so every call on a depository key fails with this text.</summary>
	public static class UniCryptDepository
	{
		public static string LastErrorStr { get; internal set; }
	}
}
