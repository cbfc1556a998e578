using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DMF.Config;
using Xunit;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.Mail;
using ZvitShared.EDI;
using ZvitShared.Services;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.MailFiltering.Filters;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// A counterparty's tax invoice sent by its Mailer (through the exchange folders, the special operator, mail or a web gateway)
	/// is received through the buyer's filter chain as an incoming card, by ReceiveCorrespondence, Mailer.Receive and the automatic processing.
	/// </summary>
	public class IncomingInvoiceTests : DatabaseTest
	{
		[Theory]
		[InlineData("folders")]
		[InlineData("sdo")]
		[InlineData("Receive")]
		[InlineData("APService")]
		[InlineData("webgate")]
		public void CounterpartysInvoiceIsReceivedAsIncomingCard(string way)
		{
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			long card = ReceiveInvoice(seller, buyer, way, out string name, out _);
			NaklMainTableItem item = ObjHelper.GetNakl.GetMainTableDataList(new List<long> { card }).Single();
			Assert.Equal(new object[] { buyer.FirmEDRPOU, seller.FirmEDRPOU, NaklMoveType.Incoming }, new object[] { item.FirmEdrpou, item.PartnerEdrpou, item.NaklType });
			Assert.Equal(name, Db.Scalar<string>("SELECT MIN(FILENAME) FROM CARDJOURNALOPER WHERE CARDCODE = @p0", card));
		}

		/// <summary>The buyer's reply (SendRPL) on the invoice it received, imported or refused, once the seller has received the delivery receipt;
		/// the reply goes through the special operator's stand-in (SendRPL's way for a counterparty). The seller's key.</summary>
		private CertSk Reply(Ctx seller, Ctx buyer, long card, bool imported)
		{
			AddSigner(buyer, "2222222222", ZFormPartSubSys.PN);
			CertSk sellerKey = AddSigningKey(seller, seller.FirmEDRPOU, DocSignState.Stamp);
			AddPartnerAddress(buyer, seller, "seller@test");
			UseSpecOpServer();
			new Mailer(seller).ReceiveCorrespondence(new List<CertSk> { sellerKey }, true);
			var results = new Dictionary<long, Mailer.SendResult>();
			Assert.True(NaklMailFilter.SendRPL(buyer, null, new List<long> { card }, imported, null, results, true, null, false, null, false, true, null, false, null, null, false, null), results[card].ToString());
			return sellerKey;
		}

		/// <summary>The buyer's reply (SendRPL) on the invoice received by mail and imported reaches the seller, whose invoice journals it
		/// after the delivery receipt as received.</summary>
		[Fact]
		public void BuyersReplyReachesTheSeller()
		{
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			long card = ReceiveInvoice(seller, buyer, "Receive", out string name, out long invoice);
			CertSk sellerKey = Reply(seller, buyer, card, true);

			new Mailer(seller).ReceiveCorrespondence(new List<CertSk> { sellerKey }, true);
			Assert.Equal((int)DocSendStt.DocShipped,
				Db.Scalar<int>("SELECT OPERTYPE FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND UPPER(FILENAME) = UPPER(@p1) ORDER BY CODE DESC LIMIT 1", invoice, name));
		}

		/// <summary>The buyer answers an invoice received by mail with its delivery receipt to the address of the seller's header;
		/// the seller's invoice journals it as shipped.</summary>
		[Fact]
		public void MailedInvoiceIsAnsweredWithADeliveryReceipt()
		{
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			ReceiveInvoice(seller, buyer, "Receive", out _, out long invoice);
			new Mailer(seller).ReceiveCorrespondence(new List<CertSk> { AddSigningKey(seller, seller.FirmEDRPOU, DocSignState.Stamp) }, true);
			Assert.Equal(1, Db.Scalar<long>("SELECT COUNT(*) FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = @p1", invoice, (int)DocSendStt.DocShipped));
		}

		/// <summary>The seller's program's request, a receipt on the invoice's file with the status REVOKED, mailed as Mailer.Send mails a signed
		/// document; the buyer receives it.</summary>
		private void MailRevocation(Ctx seller, Ctx buyer, string name, long invoice)
		{
			long sign = Db.NextId("DOCSIGN");
			Db.Execute("INSERT INTO DOCSIGN (CODE, CARDCODE, STATE, FILENAME, SIGNFILE) VALUES (@p0, @p1, 0, @p2, @p3)", sign, invoice, name,
				new EDIMessage(new EDIMessage.MsgItem(EDIMessage.MsgItemType.MEDOC_KVT) { Body = new EDILikeRpl { FileName = name, Status = "REVOKED" }.ToArray() }).ToBlock());
			var send = new SendParams(new Mailer.SendRecipientList { new Mailer.SendRecipient(sign, buyer.FirmEDRPOU) }, MailAddrType.EMail) { RefreshView = false, HideResultSendMsgBox = true,
				AddHdr = new MailHeader { HdrKvtDocType = MailHeader.KvtDocType.EDI } };
			Assert.Equal(Mailer.SendResult.SendOk, new Mailer(seller).Send(send)[sign]);
			new Mailer(buyer).ReceiveCorrespondence(new List<CertSk> { buyer.KeysCache.Get(DocSignState.Stamp) }, true);
		}

		/// <summary>The seller's revocation of the invoice the buyer received by mail, mailed as well, is answered to the address of its header;
		/// the seller's invoice journals the answer.</summary>
		[Fact]
		public void MailedRevocationIsAnsweredToTheSeller()
		{
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			ReceiveInvoice(seller, buyer, "Receive", out string name, out long invoice);
			MailRevocation(seller, buyer, name, invoice);

			new Mailer(seller).ReceiveCorrespondence(new List<CertSk> { AddSigningKey(seller, seller.FirmEDRPOU, DocSignState.Stamp) }, true);
			Assert.Equal(1, Db.Scalar<long>("SELECT COUNT(*) FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = @p1", invoice, (int)DocSendStt.RevokeSuccessful));
		}

		/// <summary>The seller's revocation, mailed as MailedRevocationIsAnsweredToTheSeller mails it, of the invoice the buyer has refused (SendRPL)
		/// is refused: the seller's invoice journals the failed revocation.</summary>
		[Fact]
		public void RefusedInvoiceIsNotRevoked()
		{
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			long card = ReceiveInvoice(seller, buyer, "Receive", out string name, out long invoice);
			CertSk sellerKey = Reply(seller, buyer, card, false);
			MailRevocation(seller, buyer, name, invoice);

			new Mailer(seller).ReceiveCorrespondence(new List<CertSk> { sellerKey }, true);
			Assert.Equal(new long[] { 1, 0 }, new[] { DocSendStt.RevokeFailed, DocSendStt.RevokeSuccessful }.Select(s =>
				Db.Scalar<long>("SELECT COUNT(*) FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = @p1", invoice, (int)s)));
		}

		/// <summary>A universal-XML invoice mailed by a counterparty becomes a card with the invoice row of the received invoices; its
		/// confirmation, naming the seller as its recipient, is mailed back to the address of the sender's header.</summary>
		[Fact]
		public void UniversalXmlInvoiceIsConfirmedToTheSender()
		{
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			Db.Execute("UPDATE MAILSERVERS SET POP3_SERVER = 'pop', SMTP_SERVER = 'smtp' WHERE IDORG = @p0", seller.FirmCode);
			AddSigner(seller, "1111111111", ZFormPartSubSys.PN);
			CertSk key = seller.KeysCache.Get(DocSignState.Director), buyerKey = AddSigningKey(buyer, buyer.FirmEDRPOU, DocSignState.Stamp);
			Db.Execute("INSERT INTO ADDRBOOK (CODE, RCVORG, RCVTYPE, RCVPARENT, RCVEMAIL, CERTSERIAL) VALUES (@p0, @p1, @p2, @p3, 'buyer@test', @p3)",
				Db.NextId("ADDRBOOK"), seller.FirmCode, (short)MailAddrType.EMail, buyer.FirmEDRPOU);
			string name = seller.FirmEDRPOU + "J1201016.XML";
			long invoice = ObjHelper.GetReps.ImportXMLDoc(name, Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><TIN>" + seller.FirmEDRPOU +
				"</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>16</C_DOC_VER></DECLARHEAD><DECLARBODY><HNUM>17</HNUM></DECLARBODY></DECLAR>"), seller.FirmCode, true, false, null, seller.IdUser).pImpFilesCardCode;
			byte[] uxml = Encoding.UTF8.GetBytes("<ZVIT><ORG><FIELDS><EDRPOU>" + seller.FirmEDRPOU + "</EDRPOU></FIELDS><CARD><FIELDS><CHARCODE>J1201016</CHARCODE></FIELDS>" +
				"<DOCUMENT><ROW LINE=\"0\" TAB=\"0\" NAME=\"HNUM\"><VALUE>17</VALUE></ROW></DOCUMENT></CARD></ORG></ZVIT>");
			Assert.Equal(0, SignHelper.MakeSignWithTSP(seller, uxml, out byte[] signed, key.Sk, null, key.Cert, "pwd", false, ZFormPart.DOCSS, true, false, 0, SubSystems.Invoice));
			// mailed as Mailer.Send mails a signed document to an address of the book
			long sign = Db.NextId("DOCSIGN");
			Db.Execute("INSERT INTO DOCSIGN (CODE, CARDCODE, STATE, FILENAME, SIGNFILE) VALUES (@p0, @p1, 0, @p2, @p3)", sign, invoice, name, signed);
			var send = new SendParams(new Mailer.SendRecipientList { new Mailer.SendRecipient(sign, buyer.FirmEDRPOU) }, MailAddrType.EMail) { RefreshView = false, HideResultSendMsgBox = true,
				AddHdr = new MailHeader { HdrKvtDocType = MailHeader.KvtDocType.XML0302_4 } };
			Assert.Equal(Mailer.SendResult.SendOk, new Mailer(seller).Send(send)[sign]);

			new Mailer(buyer).ReceiveCorrespondence(new List<CertSk> { buyerKey }, true);
			Assert.Equal(1, Db.Scalar<long>("SELECT COUNT(*) FROM NAKL WHERE CARDCODE = (SELECT MAX(CODE) FROM CARD WHERE IDORG = @p0)", buyer.FirmCode));
			// the confirmation (a receipt file of its own name) in the seller's mailbox
			ZMailFile file = ObjHelper.GetIMail.ReceiveEMail(seller.FirmCode, null, RcvMethod.Popi3, seller.IdUser).Single();
			Assert.EndsWith(".NAKLKVT", file.Name);
			string from = null;
			var confirmation = new MailHeader(false, false, 1);
			Assert.True(confirmation.ParseBlock(DMFEnvironment.GetObject<IZMail>().GetMailMessage(file, seller.FirmEDRPOU, seller.FirmDept, ref from), out _));
			Assert.Equal(seller.FirmEDRPOU, confirmation.GetValue(MailHeader.HeaderKeys.RecverEDRPOU));
		}

		/// <summary>The tax service's receipt on the seller's invoice that the partner mails to it is journaled with its envelope;
		/// ReSendAllKvt mails it again to the partner.</summary>
		[Fact]
		public void JournaledReceiptIsResentToThePartner()
		{
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			Db.Execute("UPDATE MAILSERVERS SET POP3_SERVER = 'pop', SMTP_SERVER = 'smtp' WHERE IDORG = @p0", seller.FirmCode);
			long card = AddSentCard(seller, "J1201016", seller.FirmEDRPOU + "J1201016.XML");
			var header = new MailHeader { HdrStType = MailHeader.StType.GOVQuery };
			header.SetValue(MailHeader.HeaderKeys.GovAttachmentFN, "26500" + seller.FirmEDRPOU + "0J1201016100000001711220262650.XML");
			header.SetValue(MailHeader.HeaderKeys.DPAAttachmentFN, seller.FirmEDRPOU + "J1201016.XML");
			header.SetValue(MailHeader.HeaderKeys.Dpa_Value, "2");
			header.SetValue(MailHeader.HeaderKeys.TypeKvtFin, "1");
			header.SetValue(MailHeader.HeaderKeys.DocRNN, "9012345");
			header.SetValue(MailHeader.HeaderKeys.SrcName, seller.FirmEDRPOU);
			header.SetValue(MailHeader.HeaderKeys.FP_EDRPOU, seller.FirmEDRPOU);
			byte[] receipt = Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><C_DOC>J14</C_DOC><C_DOC_SUB>057</C_DOC_SUB></DECLARHEAD>" +
				"<DECLARBODY><HDATE>13122026</HDATE><HTIME>10:15:00</HTIME><HNUMREG>9012345</HNUMREG><M0100>1</M0100></DECLARBODY></DECLAR>");
			IZMail mail = DMFEnvironment.GetObject<IZMail>();
			mail.SendEmail(new EmailSendOptions { IdOrg = buyer.FirmCode, Recipient = "seller@test", Attachments = new List<(string, byte[])> { ("J1201016.KVT", header.GetBlock().Concat(receipt).ToArray()) } });
			new Mailer(seller).ReceiveCorrespondence(new List<CertSk> { AddSigningKey(seller, seller.FirmEDRPOU, DocSignState.Stamp) }, true);

			new Mailer(seller).ReSendAllKvt(card, null, null, null, null);
			ZMailFile resent = mail.ReceiveEMail(buyer.FirmCode, null, RcvMethod.Popi3, buyer.IdUser).Single();
			Assert.Equal(seller.FirmEDRPOU + "J1201016.KVT", resent.Name);
		}

		/// <summary>The seller's invoice (SendInvoice) sent to the buyer and received in the way given; gives the buyer's card.</summary>
		private long ReceiveInvoice(Ctx seller, Ctx buyer, string way, out string name, out long invoice)
		{
			if (way == "folders")
			{
				// the seller's out folder is the buyer's in folder
				string[] dirs = new[] { "sellerin", "xchg", "buyerout" }.Select(d => Directory.CreateDirectory(Path.Combine(Dir, d)).FullName).ToArray();
				Db.Execute("UPDATE MAILSERVERS SET USEFOLDERS = 1, FOLDERIN = @p1, FOLDEROUT = @p2 WHERE IDORG = @p0", seller.FirmCode, dirs[0], dirs[1]);
				Db.Execute("UPDATE MAILSERVERS SET USEFOLDERS = 1, FOLDERIN = @p1, FOLDEROUT = @p2 WHERE IDORG = @p0", buyer.FirmCode, dirs[1], dirs[2]);
			}
			else if (way == "sdo")
				UseSpecOpServer();
			else
				Db.Execute("UPDATE MAILSERVERS SET POP3_SERVER = 'pop', SMTP_SERVER = 'smtp' WHERE IDORG = @p0", seller.FirmCode);
			CertSk buyerKey = AddSigningKey(buyer, buyer.FirmEDRPOU, DocSignState.Stamp);
			name = SendInvoice(seller, buyer, way == "sdo" || way == "folders", out invoice);
			if (way == "webgate")
			{
				// The mailed message put through the buyer's gateway instead, as Mailer.SendThProc does for an address with a web service.
				DMFEnvironment.CurrEnvironment["web_gates"] = "https://gate.test/buyer";
				IZMail mail = DMFEnvironment.GetObject<IZMail>();
				ZMailFile mailed = mail.ReceiveEMail(buyer.FirmCode, null, RcvMethod.Popi3, buyer.IdUser).Single();
				string from = null;
				var send = new SendThParams(null) { MailIntf = mail, EMail = "buyer@test", SenderEMail = "seller@test", FileName = mailed.Name, UseWebGate = true,
					WebGateUrl = "https://gate.test/buyer", rsvWebser = 1, Data = mail.GetMailMessage(mailed, buyer.FirmEDRPOU, null, ref from) };
				mail.DeleteMailMessage(mailed, buyer.FirmEDRPOU, null);
				new Mailer(seller).SendThProc(send);
				Assert.Equal(ExchangeMsgWay.WebGate, send.SendWay);
			}

			return Receive(buyer, buyerKey, way);
		}

		/// <summary>The seller's signed tax invoice No 17 to the buyer (seller's key: director 1111111111), sent by the seller's Mailer as
		/// NaklManagerShared.SendSingleNaklItem does once the invoice is signed (sending it is licence-gated); gives its file name.</summary>
		private string SendInvoice(Ctx seller, Ctx buyer, bool soEnabled, out long invoice)
		{
			AddSigner(seller, "1111111111", ZFormPartSubSys.PN);
			CertSk key = seller.KeysCache.Get(DocSignState.Director);
			AddPartnerAddress(seller, buyer, "buyer@test");
			if (!soEnabled)
				Db.Execute("INSERT INTO ADDRBOOK (CODE, RCVORG, RCVTYPE, RCVPARENT, RCVEMAIL, CERTSERIAL) VALUES (@p0, @p1, @p2, @p3, 'buyer@test', @p3)",
					Db.NextId("ADDRBOOK"), seller.FirmCode, (short)MailAddrType.EMail, buyer.FirmEDRPOU);
			byte[] xml = Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><TIN>" + seller.FirmEDRPOU +
				"</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>16</C_DOC_VER></DECLARHEAD><DECLARBODY><HFILL>13122026</HFILL><HNUM>17</HNUM><HNAMESEL>Seller</HNAMESEL><HNAMEBUY>Buyer</HNAMEBUY>" +
				"<HTINSEL>" + seller.FirmEDRPOU + "</HTINSEL><HTINBUY>" + buyer.FirmEDRPOU + "</HTINBUY><R04G11>1200.00</R04G11></DECLARBODY></DECLAR>");
			Assert.Equal(0, SignHelper.MakeSignWithTSP(seller, xml, out byte[] signed, key.Sk, null, key.Cert, "pwd", false, ZFormPart.DOCSS, true, false, 0, SubSystems.Invoice));
			string name = seller.FirmEDRPOU + "J1201016.XML";
			invoice = ObjHelper.GetReps.ImportXMLDoc(name, xml, seller.FirmCode, true, false, null, seller.IdUser).pImpFilesCardCode;
			byte[] block = new NaklManagerShared(seller).CreateEDIContainer(invoice, new NaklPacketData { DocSignData = signed }, false, false);
			if (!soEnabled)
			{
				// by mail, as Mailer.Send mails a signed document to an address of the book
				long sign = Db.NextId("DOCSIGN");
				Db.Execute("INSERT INTO DOCSIGN (CODE, CARDCODE, STATE, FILENAME, SIGNFILE) VALUES (@p0, @p1, 0, @p2, @p3)", sign, invoice, name, block);
				var send = new SendParams(new Mailer.SendRecipientList { new Mailer.SendRecipient(sign, buyer.FirmEDRPOU) }, MailAddrType.EMail) { RefreshView = false, HideResultSendMsgBox = true,
					AddHdr = new MailHeader { HdrKvtDocType = MailHeader.KvtDocType.NakladnaKUPK } };
				Assert.Equal(Mailer.SendResult.SendOk, new Mailer(seller).Send(send)[sign]);
				return name;
			}
			var rcp = new Mailer.SendBlockRecipient(name, block, buyer.FirmEDRPOU) { CardCode = invoice };
			Mailer.SendBlockResultList sent = new Mailer(seller).SendBlock(new SendParams(new Mailer.SendBlockRecipientList { rcp },
				MailAddrType.TaxNetForPartner) { RcvId = buyer.FirmEDRPOU, SoEnabled = soEnabled, AddHdr = new MailHeader { HdrKvtDocType = MailHeader.KvtDocType.NakladnaKUPK }, HideMsgBoxes = true });
			Assert.True(Mailer.SendResult.SendOk == sent[name], rcp.ErrorMessage);
			return name;
		}

		/// <summary>The organisation's receive in the way given; gives the card of the document received.</summary>
		private long Receive(Ctx ctx, CertSk key, string way)
		{
			if (way == "Receive")
				new Mailer(ctx).Receive(true);
			else if (way == "APService")
				return ReceiveByAPService(ctx, key);
			else
				new Mailer(ctx).ReceiveCorrespondence(new List<CertSk> { key }, true);
			long? card = null;
			for (int i = 0; i < 120 && (card = Db.Scalar<long?>("SELECT MAX(CODE) FROM CARD WHERE IDORG = @p0", ctx.FirmCode)) == null; i++)
				Thread.Sleep(500);
			while (ctx.InRcvMail)
				Thread.Sleep(100);
			Assert.NotNull(card);
			return card.Value;
		}

		/// <summary>The automatic processing's receive of the organisation, run in this process (its common parameters' ReceiveMail).</summary>
		private long ReceiveByAPService(Ctx ctx, CertSk key)
		{
			Ctx.IsLocalAutoProc = true;
			IAPServiceControl control = ObjHelper.APControl;
			var starter = new OperationInitiator { UserId = ctx.IdUser, UserName = "operator", MachineName = Environment.MachineName };
			try
			{
				control.Configure(new AutoProcStartParamsList { new AutoProcStartParams { IdOrg = ctx.FirmCode, IdUser = ctx.IdUser,
					CommonParams = new AutoProcCommonParams { Interval = 1000, ReceiveMail = true }, ItemParams = new Dictionary<LogEnum, Dictionary<string, object>>() } });
				Assert.Empty(control.PreStart());
				control.AddSKeys(new List<SendingKey> { new SendingKey { IdOrg = ctx.FirmCode, Serial = key.Serial, SkBody = key.Sk, SkPwd = "pwd" } }, false, new List<string> { key.Serial });
				Assert.True(control.Start(starter), control.GetLastStartProtocol());
				long? card = null;
				for (int i = 0; i < 120 && (card = Db.Scalar<long?>("SELECT MAX(CODE) FROM CARD WHERE IDORG = @p0", ctx.FirmCode)) == null; i++)
					Thread.Sleep(500);
				Assert.True(card != null, string.Join(Environment.NewLine, control.GetStateComplex(ctx.FirmCode, (int)ctx.IdUser, 5).SubscriptionStates.Messages));
				return card.Value;
			}
			finally
			{
				if (control.State == AutoProcState.Work)
					control.Stop(starter);
				Ctx.IsLocalAutoProc = false;
			}
		}
	}
}
