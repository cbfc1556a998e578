using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using DMF.Config;
using Hosts;
using Xunit;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// The sides of a document sent by link get their certificates; a partner not in the register gets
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

		[Fact]
		public void PublishedDocumentIsReadBackFromItsLink()
		{
			UseSpecOpServer();
			Ctx ctx = Org();
			CertSk key = AddSigningKey(ctx, ctx.FirmEDRPOU, DocSignState.Stamp);
			long card = Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.Outgoing, "10");
			var contacts = new List<SpecOpWebDocContact> { new SpecOpWebDocContact { EMail = "buyer@test" } };

			SendProto proto = DocHrefSender.SendSignHref(ctx.FirmCode, key, card, contacts, DocSendStt.SentHref, out _, out string url);

			Assert.DoesNotContain(proto, p => p.Failed);
			var hd = new TTransHd();
			// The receiver reads the sender's document from the link the card's journal gives.
			Assert.Contains(url, Db.Scalar<string>("SELECT NOTES FROM CARDJOURNALOPER WHERE CARDCODE = @p0", card));
			Assert.True(hd.ParseBlock(new WebClient().DownloadData(url), out byte[] mail));
			Assert.Equal(new[] { ctx.FirmEDRPOU, Db.Scalar<string>("SELECT FILENAME FROM CARDJOURNALOPER WHERE CARDCODE = @p0", card) }, new[] { hd.EDRPOU, hd.FILENAME });
			// The partner opens the signed document it links and renders it.
			var mh = new MailHeader(false, false, 1);
			Assert.True(mh.ParseBlock(mail, out byte[] signed));
			Assert.Equal(0, UnwrapUtils.SkipSign(signed, out byte[] doc, out _, out _));
			var partner = new DocHrefImport();
			partner.Import(doc, mh, hd, null, null, null);
			Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(partner.VisualDoc, 0, 4));
		}

		/// <summary>An upload the special operator does not take is reported failed, not as a send without text.</summary>
		[Fact]
		public void UploadTheSpecialOperatorDoesNotTakeIsReportedFailed()
		{
			UseSpecOpServer();
			Ctx ctx = Org();
			CertSk key = AddSigningKey(ctx, ctx.FirmEDRPOU, DocSignState.Stamp);
			long card = Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.Outgoing, "10");
			DMFEnvironment.CurrEnvironment.Remove("sdo_server");

			SendProto proto = DocHrefSender.SendSignHref(ctx.FirmCode, key, card, new List<SpecOpWebDocContact> { new SpecOpWebDocContact { EMail = "buyer@test" } }, DocSendStt.SentHref, out _, out _);

			Assert.Contains(proto, p => p.Failed);
		}

		/// <summary>A card whose receipt part holds the signed file keeps its file name.</summary>
		[Fact]
		public void SignedFileOfTheReceiptPartIsRead()
		{
			var imp = new DocHrefImport();
			imp.ImportFromXml(System.Text.Encoding.UTF8.GetBytes("<ZVIT><ORG><CARD><FIELDS><CHARCODE>ACT</CHARCODE></FIELDS><DOCUMENT/>" +
				"<DOCKVT><DOCSIGN><FILENAME>ACT7.XML</FILENAME><SIGNFILE>AQI=</SIGNFILE></DOCSIGN></DOCKVT></CARD></ORG></ZVIT>"), null, null);
			Assert.Equal("ACT7.XML", imp.Doc.DocSignFileName);
		}
	}
}
