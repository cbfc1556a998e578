using System;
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
	/// J25: a package of signed files received by mail is registered and answered with a receipt, which the
	/// filter then matches to the package by its GUID.
	/// </summary>
	public class SignedFileTests : DatabaseTest
	{
		[Fact]
		public void ReceivedPackageIsAnsweredAndItsReceiptMatched()
		{
			Ctx ctx = AddOrg("Buyer", "12345678");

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

			Assert.Equal(0, filter.ProcessMessage(null, "ACT.CRF", ExchangeMsgWay.Mail, header, null, zip.ToArray(), null, answers, null));
			string receipt = Directory.GetFiles(Dir, "ACT.CRFKVT*").Single();
			// The folder's file: the address it goes to, a zero byte, the message.
			byte[] message = File.ReadAllBytes(receipt).SkipWhile(b => b != 0).Skip(1).ToArray();
			var kvtHeader = new MailHeader();
			Assert.True(kvtHeader.ParseBlock(message, out byte[] kvtBody));
			Assert.Equal(0, filter.ProcessMessage(null, "ACT.CRFKVT", ExchangeMsgWay.Mail, kvtHeader, null, kvtBody, null, answers, null));
		}
	}
}
