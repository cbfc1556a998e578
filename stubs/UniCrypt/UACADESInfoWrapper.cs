// Stand-in for the native crypto library's CAdES information result (see UniCryptWrapper.cs).
namespace ZvitInterface.UniCrypt
{
	/// <summary>Signers of a CAdES container. comBuf is unmanaged memory the caller frees with Marshal.FreeHGlobal.</summary>
	public class UACADESInfoWrapper
	{
		public UACADESInfo[] infos;
		public UABuffer comBuf;
	}
}
