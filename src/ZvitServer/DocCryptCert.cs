using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The certificate a received document came encrypted with for its sender (DOCCRYPTCERT), so that what is
	/// sent back on the document is encrypted for that certificate too.
	/// </summary>
	public class DocCryptCert : IDocCryptCert
	{
		public byte[] GetDocCryptCert(long cardCode)
		{
			return StartupConnect.Db.Scalar("SELECT CERT FROM DOCCRYPTCERT WHERE CARDCODE = @p0", cardCode) as byte[];
		}

		/// <summary>Keeps the last certificate of the document; a message without one changes nothing.</summary>
		public void SaveDocCryptCert(long cardCode, byte[] cert)
		{
			if (cardCode <= 0 || cert == null || cert.Length == 0)
				return;
			StartupConnect.Db.Execute("INSERT INTO DOCCRYPTCERT (CARDCODE, CERT) VALUES (@p0, @p1) ON CONFLICT (CARDCODE) DO UPDATE SET CERT = @p1", cardCode, cert);
		}
	}
}
