namespace ZvitInterface
{
	using ZvitInterface.UniCrypt;

	/// <summary>
	/// Crypto requests made by the server on the client's behalf (OCSP).
	/// </summary>
	public interface IUniCryptSrvReq
	{
		int OCSP_CheckUnsigned(long idUser, byte[] cert, string ocspUrl, int port, uint timeout, out OcspCertInfo info);
	}
}
