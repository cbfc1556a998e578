/*
 * Covers mail sending from the seller's mailer. The signed-document and invoice tests use
 * MailPartner to set up a seller with a signer and mail servers and a buyer in its address book.
 * They send one sign row and read it back from the buyer's mailbox, then check the journal and the
 * card or invoice state. Other tests cover an unknown address-book code, a block that goes by mail
 * when the operator has no server, and loading a partner's certificate from the special operator.
 * The environment changes here are process-wide, so the last of these tests removes its key in a
 * finally block.
 */
using System.Linq;
using System.Text;
using DMF.Config;
using Xunit;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.Services;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Sending a stored document by mail; the direct send's fall back to mail.
	/// </summary>
	public class SendTests : DatabaseTest
	{
		[Fact]
		public void SignedDocumentMailedToPartnerIsJournaled()
		{
			CertSk buyerKey = MailPartner(out Ctx seller, out Ctx buyer);
			long card = Card(Db, seller.FirmCode, "ACT", RTFDocRoute.Outgoing, "10"), sign = Db.NextId("DOCSIGN");
			// A sign row in state 0 holding plain bytes under ACT17.XML; that row's code is what
			// the send addresses.
			Db.Execute("INSERT INTO DOCSIGN (CODE, CARDCODE, STATE, FILENAME, SIGNFILE) VALUES (@p0, @p1, 0, 'ACT17.XML', @p2)", sign, card, Encoding.ASCII.GetBytes("Act No 17"));

			// Results come back keyed by sign code. The two flags keep the send from refreshing a
			// view or showing a result box.
			var send = new SendParams(new Mailer.SendRecipientList { new Mailer.SendRecipient(sign, buyer.FirmEDRPOU) }, MailAddrType.EMail) { RefreshView = false, HideResultSendMsgBox = true };
			Assert.Equal(Mailer.SendResult.SendOk, new Mailer(seller).Send(send)[sign]);

			// Reads the buyer's mail with the buyer's key and returns the payload, together with
			// the file and the sender address.
			byte[] data = ReceiveSigned(buyer, buyerKey, out ZMailFile file, out string from);
			Assert.Equal(new[] { "seller@test", "ACT17.XML", "Act No 17" }, new[] { from, file.Name, Encoding.ASCII.GetString(data) });
			// The journal entry is found by card and file name. It must be the send by post, and
			// the card's own state must match it.
			Assert.Equal((int)DocSendStt.SendPostTo, Db.Scalar<int>("SELECT OPERTYPE FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND FILENAME = 'ACT17.XML'", card));
			Assert.Equal((int)DocSendStt.SendPostTo, Db.Scalar<int>("SELECT SENDSTT FROM CARD WHERE CODE = @p0", card));
		}

		/// <summary>A file sent to an address-book code the book does not hold is not sent (the send's own answer).</summary>
		[Fact]
		public void FileToUnknownAddressCodeIsNotSent()
		{
			var files = new SendToPdrParams { new SendToPdrParam { Id = 17, FileName = "ACT17.XML", Data = Encoding.ASCII.GetBytes("Act No 17") } };
			// The address code -1 is not in the book, so the result for Id 17 is SendNo.
			Assert.Equal(Mailer.SendResult.SendNo, new Mailer(Org("org@test")).SendMailToPdr(files, MailAddrType.ToPerson, -1, false)[17]);
		}

		[Fact]
		public void BlockTheSpecialOperatorDoesNotTakeIsMailedToIt()
		{
			// Without sdo_server the handler can only use mail, to the operator address set on the
			// next line.
			DMFEnvironment.CurrEnvironment.Remove("sdo_server");
			DMFEnvironment.CurrEnvironment["SDOEMail"] = "sdo@test";
			Ctx org = Org("org@test"), sdo = Org("sdo@test");
			CertSk key = Key(org.FirmEDRPOU);
			IZMail mail = DMFEnvironment.GetObject<IZMail>();
			byte[] receipt = Encoding.ASCII.GetBytes("Receipt 17");

			// Sent by mail, the block still counts as not sent directly.
			Assert.False(new SDOHandler(org).Send(null, SpecOpUse.YesUseDirect, mail, "ACT17.XML", key.Cert, key.Sk, null, key.Pwd, receipt, MailAddrType.SpecialOp));

			// Single() checks that the operator's mailbox holds exactly one message.
			ZMailFile file = mail.ReceiveEMail(sdo.FirmCode, null, RcvMethod.Popi3, sdo.IdUser).Single();
			string from = null;
			Assert.Equal(receipt, mail.GetMailMessage(file, sdo.FirmEDRPOU, null, ref from));
			Assert.Equal("org@test", from);
		}

		[Theory]
		[InlineData(2)]
		[InlineData(null)]
		public void PartnersCertificateIsLoadedFromTheSpecialOperator(int? sdoSignLevel)
		{
			UseSpecOpServer();
			Ctx ctx = Org(), partner = Org(), sdo = Org();
			// The organisation's stamp signs its invoices last: its key asks for the certificate.
			CertSk key = AddSigningKey(ctx, ctx.FirmEDRPOU, DocSignState.Stamp), sdoKey = Key(sdo.FirmEDRPOU), partnerKey = Key(partner.FirmEDRPOU);
			// The stamp is the only sign step for the organisation's invoice subsystem, at
			// position 0.
			Db.Execute("INSERT INTO SIGNSETTINGS (CODE, IDORG, SUBSYS, ROUTE, POS, SIGNSTATE) VALUES (@p0, @p1, @p2, 0, 0, @p3)", Db.NextId("SIGNSETTINGS"), ctx.FirmCode, (int)ZFormPartSubSys.NAKL, (int)DocSignState.Stamp);
			// Gives the stamp key whenever the code asks for a key with at least one certificate,
			// and null otherwise.
			ctx.QueryAdditionalKeysWithCertHandler = (certs, state) => certs.Count > 0 ? key : null;
			// Registers the operator's certificate for encryption, with the sign level under test;
			// one case stores NULL.
			Db.Execute("INSERT INTO CERTIF (CODE, SERIAL, EDRPOU, CERTDATA, FORCRYPT, CERTTYPE, SIGNLEVEL) VALUES (@p0, @p1, @p2, @p3, 1, 0, @p4)", Db.NextId("CERTIF"), sdoKey.Serial, sdo.FirmEDRPOU, sdoKey.Cert, sdoSignLevel);
			// Names the operator's code in the shared environment; the finally block removes it so
			// later tests do not see it.
			DMFEnvironment.CurrEnvironment["SDOCertInn"] = sdo.FirmEDRPOU;
			try
			{
				Assert.Equal(LoadCertResult.Ok, new Mailer(ctx).LoadCertFromSO(partner.FirmEDRPOU, null, out byte[] cert, true));
				// The certificate that was loaded must equal the partner key's own certificate.
				Assert.Equal(partnerKey.Cert, cert);
			}
			finally
			{
				DMFEnvironment.CurrEnvironment.Remove("SDOCertInn");
			}
		}

		[Fact]
		public void InvoiceMailedToPartnerIsMarkedSent()
		{
			CertSk buyerKey = MailPartner(out Ctx seller, out Ctx buyer);
			long card = ImportInvoices(seller, seller.FirmEDRPOU, "17")[0].ImpItems[0].pImpFilesCardCode;
			// Registers the invoice's bytes for signing and takes the code of the first sign row
			// it returns.
			long sign = (long)ObjHelper.GetReps.SetDocumentToSigningReestr(card, Encoding.ASCII.GetBytes("Invoice 17"), "INV17.XML")[0].CODE;

			var send = new SendParams(new Mailer.SendRecipientList { new Mailer.SendRecipient(sign, buyer.FirmEDRPOU) }, MailAddrType.EMail) { RefreshView = false, HideResultSendMsgBox = true };
			Assert.Equal(Mailer.SendResult.SendOk, new Mailer(seller).Send(send)[sign]);

			Assert.Equal("Invoice 17", Encoding.ASCII.GetString(ReceiveSigned(buyer, buyerKey, out _, out _)));
			// Besides the mail, sending an invoice marks its NAKL row as sent to the partner.
			Assert.Equal((int)NaklStatus.PartnerSended, Db.Scalar<int>("SELECT SENDPERSON FROM NAKL WHERE CARDCODE = @p0", card));
		}

		/// <summary>The seller (its director signs, its mail servers set) and the buyer in its address book by e-mail, the buyer's certificate registered; the buyer's key.</summary>
		private CertSk MailPartner(out Ctx seller, out Ctx buyer)
		{
			seller = Org("seller@test");
			buyer = Org("buyer@test");
			// Gives the seller's mail servers POP3 and SMTP names.
			Db.Execute("UPDATE MAILSERVERS SET POP3_SERVER = 'pop', SMTP_SERVER = 'smtp' WHERE IDORG = @p0", seller.FirmCode);
			AddSigner(seller, "1234567890", ZFormPartSubSys.DocFlow);
			CertSk buyerKey = Key(buyer.FirmEDRPOU);
			// Registers the buyer's certificate for encryption, with the buyer's code in both
			// EDRPOU and DRFO.
			Db.Execute("INSERT INTO CERTIF (CODE, SERIAL, EDRPOU, DRFO, CERTDATA, FORCRYPT) VALUES (@p0, @p1, @p2, @p2, @p3, 1)", Db.NextId("CERTIF"), buyerKey.Serial, buyer.FirmEDRPOU, buyerKey.Cert);
			// An e-mail entry in the seller's address book for the buyer's code, with the buyer's
			// mail address.
			Db.Execute("INSERT INTO ADDRBOOK (CODE, RCVORG, RCVTYPE, RCVPARENT, RCVEMAIL, CERTSERIAL) VALUES (@p0, @p1, @p2, @p3, 'buyer@test', @p3)",
				Db.NextId("ADDRBOOK"), seller.FirmCode, (short)MailAddrType.EMail, buyer.FirmEDRPOU);
			return buyerKey;
		}
	}
}
