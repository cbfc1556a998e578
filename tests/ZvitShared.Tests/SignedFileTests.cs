using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering.Filters;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// A package of signed files received by mail or through the special operator is registered and answered with a receipt, which the
	/// sender's receive takes and records on its package of the GUID.
	/// </summary>
	public class SignedFileTests : DatabaseTest
	{
		[Fact]
		public void ReceivedPackageIsAnsweredAndItsReceiptMatched()
		{
			Ctx ctx = AddOrg("Buyer", "12345678");
			byte[] zip = Package(ctx);
			string guid = Guid.NewGuid().ToString();
			var header = new MailHeader
			{
				{ MailHeader.HeaderKeys.hkFileGUID, guid }, { MailHeader.HeaderKeys.hkDTSend, "20240131154500" }, { MailHeader.HeaderKeys.hkSenderSubj, "87654321" },
				{ MailHeader.HeaderKeys.hkFromName, "Seller" }, { MailHeader.HeaderKeys.hkFromMailBox, "seller@test" }, { MailHeader.HeaderKeys.hkToMailBox, "buyer@test" }
			};
			var answers = new MailAnswTransport(ctx, ObjHelper.GetIMail, SpecOpUse.NoUseMail, null, null, null, new TTransHd(), false, null, null,
				MailXchgMode.ExchgFolder, Dir, null, null, null, null, true, null);
			var filter = new FileDocMailFilter();
			filter.Init(ctx);

			Assert.Equal(0, filter.ProcessMessage(null, "ACT.CRF", ExchangeMsgWay.Mail, header, null, zip, null, answers, null));
			// The sender (its package of the GUID on record) receives the receipt from its in folder, where the answer went.
			Ctx sender = AddOrg("Seller", "87654321");
			Db.Execute("INSERT INTO SIGNFILE_M (IDORG, GUID, NAME, STATE) VALUES (@p0, @p1, 'ACT', @p2); INSERT INTO MAILSERVERS (CODE, IDORG, EMAIL, USEFOLDERS, FOLDERIN, FOLDEROUT) VALUES (@p3, @p0, 'seller@test', 1, @p4, @p5)",
				sender.FirmCode, guid, (int)SignFile_D.State.kvSended, Db.NextId("MAILSERVERS"), Dir, Path.Combine(Dir, "out"));
			new Mailer(sender).ReceiveCorrespondence(new List<CertSk> { AddSigningKey(sender, sender.FirmEDRPOU, DocSignState.Stamp) }, true);
			Assert.Empty(Directory.GetFiles(Dir, "ACT.CRFKVT*"));
			Assert.Equal((int)SignFile_D.State.kvRecv, Db.Scalar<int>("SELECT STATE FROM SIGNFILE_M WHERE IDORG = @p0", sender.FirmCode));
		}

		/// <summary>A package sent through the special operator is answered through it; the sender's receive takes the receipt under its own name (.CRFKVT).</summary>
		[Fact]
		public void ReceiptThroughTheSpecialOperatorIsMatched()
		{
			UseSpecOpServer();
			Ctx sender = Org("seller@test"), receiver = Org("buyer@test");
			AddSigner(sender, "1234567890", ZFormPartSubSys.DocFlow);
			CertSk senderKey = AddSigningKey(sender, sender.FirmEDRPOU, DocSignState.Stamp), receiverKey = AddSigningKey(receiver, receiver.FirmEDRPOU, DocSignState.Stamp);
			AddPartnerAddress(sender, receiver, "buyer@test");
			string guid = Guid.NewGuid().ToString();
			Db.Execute("INSERT INTO SIGNFILE_M (IDORG, GUID, NAME, STATE) VALUES (@p0, @p1, 'ACT', @p2)", sender.FirmCode, guid, (int)SignFile_D.State.kvSended);
			var header = new MailHeader
			{
				{ MailHeader.HeaderKeys.hkFileGUID, guid }, { MailHeader.HeaderKeys.hkDTSend, "20240131154500" }, { MailHeader.HeaderKeys.hkSenderSubj, sender.FirmEDRPOU },
				{ MailHeader.HeaderKeys.hkFromName, "Seller" }, { MailHeader.HeaderKeys.hkFromMailBox, "seller@test" }, { MailHeader.HeaderKeys.hkToMailBox, "buyer@test" }
			};
			// the sender's encryption key is its document-flow signer's
			Assert.Equal(Mailer.SendResult.SendOk, new Mailer(sender).SendBlock(new SendParams(new Mailer.SendBlockRecipientList { new Mailer.SendBlockRecipient("ACT.CRF", Package(sender), receiver.FirmEDRPOU) },
				MailAddrType.TaxNetForPartner) { RcvId = receiver.FirmEDRPOU, SoEnabled = true, AddHdr = header, HideMsgBoxes = true })["ACT.CRF"]);

			new Mailer(receiver).ReceiveCorrespondence(new List<CertSk> { receiverKey }, true);
			new Mailer(sender).ReceiveCorrespondence(new List<CertSk> { senderKey }, true);
			Assert.Equal((int)SignFile_D.State.kvRecv, Db.Scalar<int>("SELECT STATE FROM SIGNFILE_M WHERE IDORG = @p0", sender.FirmCode));
		}

		/// <summary>A package of a file signed by the seller 87654321 and its signature.</summary>
		private static byte[] Package(Ctx ctx)
		{
			byte[] caSk = UCCert.CreateKey("ca");
			byte[] ca = new UCCert { Name = "Test CA" }.Issue(caSk, "ca", null, null, null);
			UCCert.AddTrustedRoot(ca);
			byte[] sk = UCCert.CreateKey("pwd");
			byte[] cert = new UCCert { Name = "Petrenko Ivan", EDRPOU = "87654321", DRFO = "1234567890" }.Issue(sk, "pwd", ca, caSk, "ca");
			byte[] data = Encoding.ASCII.GetBytes("Act No 17 for 1000.00");
			Assert.Equal(0, SignHelper.MakeSignWithTSP(ctx, data, out byte[] signed, sk, null, cert, "pwd", false, ZFormPart.DOCSS, true, false, 0, SubSystems.NotSet));
			var zip = new MemoryStream();
			using (var zs = new ZipOutputStream(zip))
			{
				foreach (var (name, body) in new[] { ("act.txt", data), ("act.txt(1).p7s", signed) })
				{
					zs.PutNextEntry(new ZipEntry(name));
					zs.Write(body, 0, body.Length);
				}
			}
			return zip.ToArray();
		}
	}
}
