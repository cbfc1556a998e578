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
	/// J18, sending a stored document by mail; J19, the direct send's fall back to mail.
	/// </summary>
	public class SendTests : DatabaseTest
	{
		[Fact]
		public void SignedDocumentMailedToPartnerIsJournaled()
		{
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			Db.Execute("UPDATE MAILSERVERS SET POP3_SERVER = 'pop', SMTP_SERVER = 'smtp' WHERE IDORG = @p0", seller.FirmCode);
			AddSigner(seller, "1234567890", ZFormPartSubSys.DocFlow);
			CertSk buyerKey = Key(buyer.FirmEDRPOU);
			Db.Execute("INSERT INTO CERTIF (CODE, SERIAL, EDRPOU, DRFO, CERTDATA, FORCRYPT) VALUES (@p0, @p1, @p2, @p2, @p3, 1)", Db.NextId("CERTIF"), buyerKey.Serial, buyer.FirmEDRPOU, buyerKey.Cert);
			Db.Execute("INSERT INTO ADDRBOOK (CODE, RCVORG, RCVTYPE, RCVPARENT, RCVEMAIL, CERTSERIAL) VALUES (@p0, @p1, @p2, @p3, 'buyer@test', @p3)",
				Db.NextId("ADDRBOOK"), seller.FirmCode, (short)MailAddrType.EMail, buyer.FirmEDRPOU);
			long card = Card(Db, seller.FirmCode, "ACT", RTFDocRoute.Outgoing, "10"), sign = Db.NextId("DOCSIGN");
			Db.Execute("INSERT INTO DOCSIGN (CODE, CARDCODE, STATE, FILENAME, SIGNFILE) VALUES (@p0, @p1, 0, 'ACT17.XML', @p2)", sign, card, Encoding.ASCII.GetBytes("Act No 17"));

			var send = new SendParams(new Mailer.SendRecipientList { new Mailer.SendRecipient(sign, buyer.FirmEDRPOU) }, MailAddrType.EMail) { RefreshView = false, HideResultSendMsgBox = true };
			Assert.Equal(Mailer.SendResult.SendOk, new Mailer(seller).Send(send)[sign]);

			byte[] data = ReceiveSigned(buyer, buyerKey, out ZMailFile file, out string from);
			Assert.Equal(new[] { "seller@test", "ACT17.XML", "Act No 17" }, new[] { from, file.Name, Encoding.ASCII.GetString(data) });
			Assert.Equal((int)DocSendStt.SendPostTo, Db.Scalar<int>("SELECT OPERTYPE FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND FILENAME = 'ACT17.XML'", card));
			Assert.Equal((int)DocSendStt.SendPostTo, Db.Scalar<int>("SELECT SENDSTT FROM CARD WHERE CODE = @p0", card));
		}

		/// <summary>A file sent to an address-book code the book does not hold is not sent (the send's own answer).</summary>
		[Fact]
		public void FileToUnknownAddressCodeIsNotSent()
		{
			var files = new SendToPdrParams { new SendToPdrParam { Id = 17, FileName = "ACT17.XML", Data = Encoding.ASCII.GetBytes("Act No 17") } };
			Assert.Equal(Mailer.SendResult.SendNo, new Mailer(Org("org@test")).SendMailToPdr(files, MailAddrType.ToPerson, -1, false)[17]);
		}

		[Fact]
		public void BlockTheSpecialOperatorDoesNotTakeIsMailedToIt()
		{
			DMFEnvironment.CurrEnvironment.Remove("sdo_server");
			DMFEnvironment.CurrEnvironment["SDOEMail"] = "sdo@test";
			Ctx org = Org("org@test"), sdo = Org("sdo@test");
			CertSk key = Key(org.FirmEDRPOU);
			IZMail mail = DMFEnvironment.GetObject<IZMail>();
			byte[] receipt = Encoding.ASCII.GetBytes("Receipt 17");

			// Sent by mail, the block still counts as not sent directly.
			Assert.False(new SDOHandler(org).Send(null, SpecOpUse.YesUseDirect, mail, "ACT17.XML", key.Cert, key.Sk, null, key.Pwd, receipt, MailAddrType.SpecialOp));

			ZMailFile file = mail.ReceiveEMail(sdo.FirmCode, null, RcvMethod.Popi3, sdo.IdUser).Single();
			string from = null;
			Assert.Equal(receipt, mail.GetMailMessage(file, sdo.FirmEDRPOU, null, ref from));
			Assert.Equal("org@test", from);
		}
	}
}
