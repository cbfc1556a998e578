/*
 * Runs the program's exchange code inside the test process between two organisations. A block
 * travels through the special operator server set up by UseSpecOpServer, mail through Mailer, and
 * a document through the postamt obtained from DMFEnvironment. A certificate is also checked by
 * OCSP before and after its revocation at the certificate authority. Each exchange test reads the
 * outcome from the receiving organisation's mailbox through IZMail and checks that the message
 * arrives exactly once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DMF.Config;
using DocFlowPublic;
using Hosts;
using Xunit;
using ZvitInterface;
using ZvitInterface.DocFlowPostamtSupport;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.MessageParsing;
using ZvitShared.Services;

namespace ZvitShared.Tests
{
	/// <summary>
	/// The servers' stand-ins under the program's own exchange code: the special operator's transport,
	/// the mail and the tax service's postamt between two organisations, and the OCSP check.
	/// </summary>
	public class HostsTests : DatabaseTest
	{
		/// <summary>
		/// Every test here uses the special operator server, so it is switched on in the
		/// constructor, which xUnit runs afresh for each test.
		/// </summary>
		public HostsTests()
		{
			UseSpecOpServer();
		}

		[Fact]
		public void BlockSentThroughSpecOpIsReceivedOnceByTheOtherParty()
		{
			// Org and Key give two organisations and their keys. The block is made with the
			// seller's key and addressed to the buyer's EDRPOU.
			Ctx sellerCtx = Org(), buyerCtx = Org();
			CertSk seller = Key(sellerCtx.FirmEDRPOU), buyer = Key(buyerCtx.FirmEDRPOU);
			var sending = new SpecOpLikeHandler(sellerCtx);
			var receiving = new SpecOpLikeHandler(buyerCtx);

			Assert.Equal(SpecOpUse.YesUseDirect, sending.CanUseSpecOp(MailAddrType.SpecOp));
			// MakeSoBlock wraps the file name and bytes into a block, which Send then transmits
			// with the seller's certificate, key and password.
			Assert.True(sending.MakeSoBlock(buyerCtx.FirmEDRPOU, null, "act17.xml", null, DocFlowCore.DOC_TYPE_IN, seller, Encoding.ASCII.GetBytes("Act No 17"),
				MailAddrType.SpecOp, new MailHeader(), false, out byte[] block));
			Assert.True(sending.Send(null, SpecOpUse.YesUseDirect, null, "act17.xml", seller.Cert, seller.Sk, null, seller.Pwd, block, MailAddrType.SpecOp));

			// The second receive finds nothing: the first one's ticket took the block off the queue.
			var rcv = new SpecOpRcvParams { SpecOp = DMFEnvironment.GetObject<ISpecOp>(), OrgCertSk = buyer };
			receiving.Receive2(rcv, RcvMethod.SpecOp);
			receiving.Receive2(rcv, RcvMethod.SpecOp);

			IZMail mail = DMFEnvironment.GetObject<IZMail>();
			// Single proves that the two receives left exactly one message in the buyer's special
			// operator mailbox.
			ZMailFile file = mail.GetMailMessages(RcvMethod.SpecOp, buyerCtx.FirmEDRPOU, null).Single();
			string from = null;
			// The test expects ParseBlock to return 0. The header it fills gives the sender's
			// EDRPOU and file name, and data gives the original bytes.
			Assert.Equal(0, SpecOpLikeHandler.ParseBlock(mail.GetMailMessage(file, buyerCtx.FirmEDRPOU, null, ref from), out TTransHd hd, null, null, null, out byte[] data));
			Assert.Equal(new[] { sellerCtx.FirmEDRPOU, "act17.xml", "Act No 17" }, new[] { hd.EDRPOU, hd.FILENAME, Encoding.ASCII.GetString(data) });
		}

		[Fact]
		public void MailSentByMailerIsReceivedFromTheOtherOrganisationsMailbox()
		{
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			IZMail mail = DMFEnvironment.GetObject<IZMail>();
			var send = new SendThParams(null) { MailIntf = mail, EMail = "buyer@test", FileName = "act17.xml", Data = Encoding.ASCII.GetBytes("Act No 17") };
			// The outcome of SendThProc is read from its Error flag, with ErrMessage as the
			// failure text.
			new Mailer(seller).SendThProc(send);
			Assert.False(send.Error, send.ErrMessage);

			// What the receive thread of Mailer does next (the rest of the receive needs the keys' database parts).
			ZMailFile file = mail.ReceiveEMail(buyer.FirmCode, null, RcvMethod.Popi3, buyer.IdUser).Single();
			string from = null;
			Assert.Equal("Act No 17", Encoding.ASCII.GetString(mail.GetMailMessage(file, buyer.FirmEDRPOU, buyer.FirmDept, ref from)));
			Assert.Equal(new[] { "seller@test", "act17.xml" }, new[] { from, file.Name });
			// A second ReceiveEMail finds nothing, because the first took the message out of the
			// mailbox.
			Assert.Empty(mail.ReceiveEMail(buyer.FirmCode, null, RcvMethod.Popi3, buyer.IdUser));
		}

		[Fact]
		public void DocumentSentThroughPostamtIsReceivedByTheReceiverOnly()
		{
			Ctx seller = Org(), buyer = Org();
			CertSk buyerKey = Key(buyer.FirmEDRPOU), sellerKey = Key(seller.FirmEDRPOU);
			var doc = new DocumentInData { docId = "J1201016.xml", EDRPOU = buyer.FirmEDRPOU, document = Encoding.ASCII.GetBytes("Invoice 17") };
			IDocFlowPostamt postamt = DMFEnvironment.GetObject<IDocFlowPostamt>();
			Assert.Equal(ProcessResult.Sent, postamt.Send(new[] { doc }, seller.FirmEDRPOU, null, seller.IdUser));
			// Sending the very same document again is reported as Duplicate, not as a new send.
			Assert.Equal(ProcessResult.Duplicate, postamt.Send(new[] { doc }, seller.FirmEDRPOU, null, seller.IdUser));

			var rcv = new DocFlowPostamtRcvOperator();
			// The seller receives first and must get nothing. The buyer receives twice, and only
			// one message is found afterwards.
			rcv.Receive(seller.FirmCode, seller.IdUser, seller.FirmEDRPOU, null, sellerKey.Cert, sellerKey.Sk, null, "pwd", null);
			rcv.Receive(buyer.FirmCode, buyer.IdUser, buyer.FirmEDRPOU, null, buyerKey.Cert, buyerKey.Sk, null, "pwd", null);
			rcv.Receive(buyer.FirmCode, buyer.IdUser, buyer.FirmEDRPOU, null, buyerKey.Cert, buyerKey.Sk, null, "pwd", null);

			IZMail mail = DMFEnvironment.GetObject<IZMail>();
			Assert.Empty(mail.GetMailMessages(seller.FirmEDRPOU, null));
			ZMailFile file = mail.GetMailMessages(RcvMethod.Postamt, buyer.FirmEDRPOU, null).Single();
			string from = null;
			Assert.Equal("Invoice 17", Encoding.ASCII.GetString(mail.GetMailMessage(file, buyer.FirmEDRPOU, null, ref from)));
		}

		[Fact]
		public void CertificateRevokedAtTheAuthorityFailsTheOcspCheck()
		{
			var subject = new UCCert { Name = "Director", EDRPOU = "12345678" };
			// A fresh key protected by pwd, with a certificate issued on it by the authority. OCSP
			// checking is on in the parameters, so the first check asks the authority.
			byte[] sk = UCCert.CreateKey("pwd"), cert = CertificateAuthority.Issue(subject, sk, "pwd");
			var check = new SignCheckParams { CheckByOCSP = true };
			Assert.Equal((int)CryptErrors.OK, DocSignStatusProc.CheckCertValid(cert, check, DateTime.Now, 0, new StringBuilder()));

			// The revocation is dated a day back, so the same check now reports ErrCAStateInvalid.
			CertificateAuthority.Revoke(subject.Serial, DateTime.Now.AddDays(-1));
			Assert.Equal((int)CryptErrors.ErrCAStateInvalid, DocSignStatusProc.CheckCertValid(cert, check, DateTime.Now, 0, new StringBuilder()));
		}
	}
}
