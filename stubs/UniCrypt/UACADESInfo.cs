// Stand-in for the native crypto library's CAdES signer structure (see UniCryptWrapper.cs).
namespace ZvitInterface.UniCrypt
{
	/// <summary>One signer of a CAdES container; the buffers point into the wrapper's comBuf.</summary>
	public struct UACADESInfo
	{
		public UABuffer signerCert;
		/// <summary>The signature time stamp (8 bytes of UTC ticks), empty without one.</summary>
		public UABuffer signatureTS;
	}
}
