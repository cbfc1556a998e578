// Stand-in for the service's web support (IWebSupport): it hands out the service's encryption certificate,
// for which documents sent to partners are also encrypted, and opens them with its key (for the special operator's
// web service, which publishes them). Its state is a folder (setting "web_support"): that certificate and its key,
// issued by the certificate authority's stand-in on first use.
using System.IO;
using ZvitData;
using ZvitInterface;
using ZvitInterface.UniCrypt;

namespace Hosts
{
	public class WebSupport : IWebSupport
	{
		public CertDS.CERTIFDataTable GetSotaEncryptCert(long firmCode)
		{
			string dir = HostFolders.Get("web_support", "WebSupport"), file = Path.Combine(dir, "service.cer");
			if (!File.Exists(file))
			{
				byte[] sk = UCCert.CreateKey("service");
				File.WriteAllBytes(Path.Combine(dir, "service.sk"), sk);
				File.WriteAllBytes(file, CertificateAuthority.Issue(new UCCert { Name = "Service", KeyUsage = KeyUsage.KeyEncipherment | KeyUsage.DataEncipherment }, sk, "service"));
			}
			byte[] cert = File.ReadAllBytes(file);
			UCCert c = UCCert.Decode(cert);
			var table = new CertDS.CERTIFDataTable();
			CertDS.CERTIFRow row = table.NewCERTIFRow();
			row.CODE = 1;
			row.SERIAL = c.Serial;
			row.ISSUERNAME = c.IssuerName;
			row.DTFROM = c.ValidFrom;
			row.DTEND = c.ValidTo;
			row.FORCRYPT = 1;
			row.CERTDATA = cert;
			table.AddCERTIFRow(row);
			return table;
		}

		/// <summary>Opens a block encrypted for the service's certificate with the service's key; null when it can't.</summary>
		public static byte[] Open(byte[] block)
		{
			byte[] cert = new WebSupport().GetSotaEncryptCert(0)[0].CERTDATA, data = null;
			return UniCryptWrapper.CryptDecrypt(block, ref data, cert, File.ReadAllBytes(Path.Combine(HostFolders.Get("web_support", "WebSupport"), "service.sk")), "service", null) == 0 ? data : null;
		}
	}
}
