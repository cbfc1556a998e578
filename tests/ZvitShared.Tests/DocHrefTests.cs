using System;
using System.IO;
using System.Linq;
using DMF.Config;
using Hosts;
using Xunit;
using ZvitInterface;
using ZvitInterface.UniCrypt;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J35: the sides of a document sent by link get their certificates; a partner not in the register gets
	/// the one the certificate authority issued, fetched through the special operator.
	/// </summary>
	public class DocHrefTests : DatabaseTest
	{
		public DocHrefTests()
		{
			DMFEnvironment.CurrEnvironment["sdo_server"] = Directory.CreateDirectory(Path.Combine(Dir, "sdo")).FullName;
		}

		[Fact]
		public void PartnerWithoutCertificateGetsTheOneTheAuthorityIssued()
		{
			string edrpou = new Random().Next(10000000, 99999999).ToString();
			byte[] cert = CertificateAuthority.Issue(new UCCert { Name = "Partner", EDRPOU = edrpou }, UCCert.CreateKey("pwd"), "pwd");

			HrefPartners side = new DocHref().GetUpdatePartnerCerts(new[] { new HrefPartners { Edrpou = edrpou } }, null).Single();
			Assert.Equal(PartnerCertState.cUpdReceived, side.CertState);
			Assert.Equal(cert, side.Certs.Single());
		}
	}
}
