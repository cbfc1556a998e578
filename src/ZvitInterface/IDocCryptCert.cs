namespace ZvitInterface
{
	/// <summary>
	/// The certificate a document was encrypted with.
	/// </summary>
	public interface IDocCryptCert
	{
		byte[] GetDocCryptCert(long cardCode);
		void SaveDocCryptCert(long cardCode, byte[] cert);
	}
}
