namespace ZvitInterface
{
	using ZvitData;

	/// <summary>
	/// Support of the web exchange.
	/// </summary>
	public interface IWebSupport
	{
		CertDS.CERTIFDataTable GetSotaEncryptCert(long firmCode);
	}
}
