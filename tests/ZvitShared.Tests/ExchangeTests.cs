using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.Mechanics;
using ZvitShared.Services;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Two organisations exchanging documents and the answers on them, each received through the other's filter chain.
	/// </summary>
	public class ExchangeTests : DatabaseTest
	{
		/// <summary>The buyer answers a counterparty's invoice, sent through the exchange folders or the special operator, with its delivery receipt,
		/// which the seller's receive records on the invoice; an invoice naming a wrong buyer's tax number is answered with its rejection (SendRPL) as well.</summary>
		[Theory]
		[InlineData(true, false)]
		[InlineData(false, false)]
		[InlineData(true, true)]
		[InlineData(false, true)]
		public void BuyerAnswersTheSellerByTheTaxNumber(bool goodTin, bool bySpecOp)
		{
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			if (bySpecOp)
				UseSpecOpServer();
			else
				ExchangeByFolders(seller, buyer);
			Db.Execute("UPDATE ORG SET INDTAXNUM = '123456789012' WHERE CODE = @p0", buyer.FirmCode);
			// the rejection is signed by the buyer's signers and encrypted for the seller of its address book
			CertSk sellerKey = AddSigningKey(seller, seller.FirmEDRPOU, DocSignState.Stamp);
			AddSigner(buyer, "2222222222", ZFormPartSubSys.PN);
			AddPartnerAddress(buyer, seller, "seller@test");
			SendInvoice(seller, buyer, goodTin ? "123456789012" : "999999999999", out CertSk buyerKey, bySpecOp);
			new Mailer(buyer).ReceiveCorrespondence(new List<CertSk> { buyerKey }, true);
			Assert.Equal(NaklMoveType.Incoming, ObjHelper.GetNakl.GetMainTableDataList(new List<long> { Db.Scalar<long>("SELECT CODE FROM CARD WHERE IDORG = @p0", buyer.FirmCode) }).Single().NaklType);

			new Mailer(seller).ReceiveCorrespondence(new List<CertSk> { sellerKey }, true);
			List<int> journal = Db.Select("SELECT J.OPERTYPE FROM CARDJOURNALOPER J JOIN CARD C ON C.CODE = J.CARDCODE WHERE C.IDORG = @p0", seller.FirmCode)
				.Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r[0])).ToList();
			Assert.Contains((int)DocSendStt.DocShipped, journal);
			Assert.Equal(!goodTin, journal.Contains((int)DocSendStt.DocCancelledByRecip));
		}

		/// <summary>The automatic send to counterparties signs a primary document with a sign row and sends it through the service host's
		/// SrvSendPrimaryDocument (embedded, as in a local-only program); the partner's receive makes it a card with its values and signature, and the seller's
		/// receive records the partner's receipt on its card.</summary>
		[Fact]
		public void PrimaryDocumentBecomesThePartnersCard()
		{
			UseSpecOpServer();
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			// The manual signing takes the set of all documents, the background one the document type's set.
			AddSigner(seller, "1234567890", ZFormPartSubSys.All, ZFormPartSubSys.Akcept);
			CertSk buyerKey = AddSigningKey(buyer, buyer.FirmEDRPOU, DocSignState.Stamp), sellerKey = AddSigningKey(seller, seller.FirmEDRPOU, DocSignState.Stamp);
			AddPartnerAddress(seller, buyer, "buyer@test");
			AddTemplate("ACT", "SUM", "ROUTE", "OUTID");
			long card = Card(Db, seller.FirmCode, "ACT", RTFDocRoute.Outgoing, "10");
			Db.Execute("UPDATE CARD SET PEDRPOU = @p1 WHERE CODE = @p0; UPDATE RDCARD SET PEDRPOU = @p1 WHERE CODE = @p0", card, buyer.FirmEDRPOU);
			// a sign row waiting for the director's signature, its file not yet exported
			new RtfDocManagerShared(seller).SignDocumentList(new List<long> { card }, out _);
			Db.Execute("UPDATE DOCSIGN SET SIGNFILE = NULL, SIGNNUM = 0, STATE = @p1 WHERE CARDCODE = @p0", card, (int)DocSendStt.NotSigned);

			List<string> log = RunItem(seller, LogEnum.AutoSndContractor, new Dictionary<string, object> { ["DocTypes"] = ((int)SDoc.undefined).ToString() });

			Assert.Contains("Загальна кількість первинних документів, які відправлено контрагенту - 1", log);
			new Mailer(buyer).ReceiveCorrespondence(new List<CertSk> { buyerKey }, true);
			long received = Db.Scalar<long>("SELECT CODE FROM CARD WHERE IDORG = @p0", buyer.FirmCode);
			using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(received, false))
				Assert.Equal("10", doc.GetDocumentInstance().GetStringValue("SUM"));
			Assert.Equal("1234567890", Db.Scalar<string>("SELECT DRFO FROM CARDSIGNIMG WHERE CARDCODE = @p0", received));
			// Signed twice (by hand, then again by the item), sent, with the partner's contacts given the document's link as well.
			Assert.Equal(new[] { DocSendStt.DMSignManual, DocSendStt.DMSignManual, DocSendStt.Sent, DocSendStt.SEND_ADD_LINK_AP, DocSendStt.SEND_ADD_LINK_AP }.Select(s => (int)s),
				Db.Select("(SELECT OPERTYPE FROM CARDJOURNALOPER WHERE CARDCODE = @p0 ORDER BY CODE) UNION ALL SELECT SENDSTT FROM CARD WHERE CODE = @p0", card).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r[0])));
			// the buyer's receipt "received" is recorded on the seller's card
			new Mailer(seller).ReceiveCorrespondence(new List<CertSk> { sellerKey }, true);
			Assert.Contains((int)DocSendStt.DocShipped, Db.Select("SELECT OPERTYPE FROM CARDJOURNALOPER WHERE CARDCODE = @p0", card).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r[0])));
		}

		/// <summary>The buyer's receipt on an act sent by hand (RtfDocManagerShared.SendDocumentList) names the sender's code, department,
		/// address and send date; the seller's card journals it.</summary>
		[Fact]
		public void BuyersReceiptNamesTheSender()
		{
			UseSpecOpServer();
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			Db.Execute("UPDATE ORG SET DEPT = '2' WHERE CODE = @p0", seller.FirmCode);
			seller.FirmDept = "2";
			AddSigner(seller, "1234567890", ZFormPartSubSys.All, ZFormPartSubSys.Akcept);
			CertSk buyerKey = AddSigningKey(buyer, buyer.FirmEDRPOU, DocSignState.Stamp), sellerKey = AddSigningKey(seller, seller.FirmEDRPOU, DocSignState.Stamp);
			AddPartnerAddress(seller, buyer, "buyer@test");
			AddTemplate("ACT", "SUM", "ROUTE", "OUTID");
			long card = Card(Db, seller.FirmCode, "ACT", RTFDocRoute.Outgoing, "10");
			Db.Execute("UPDATE CARD SET PEDRPOU = @p1 WHERE CODE = @p0; UPDATE RDCARD SET PEDRPOU = @p1, DATA = @p2 WHERE CODE = @p0", card, buyer.FirmEDRPOU,
				ZvitInterface.UniCrypt.ZipPacker.PackRawLZMA(Db.Scalar("SELECT DOCDATA FROM CARD WHERE CODE = @p0", card) as byte[]));
			Assert.DoesNotContain(new RtfDocManagerShared(seller).SendDocumentList(new List<long> { card }), p => p.Failed);
			new Mailer(buyer).ReceiveCorrespondence(new List<CertSk> { buyerKey }, true);

			new Mailer(seller).ReceiveCorrespondence(new List<CertSk> { sellerKey }, true);
			Assert.Contains("надісланий " + DateTime.Today.ToShortDateString() + " організацією з кодом ЄДРПОУ " + seller.FirmEDRPOU + " (підрозділ 2, електронна адреса seller@test)",
				Encoding.GetEncoding(1251).GetString(Db.Scalar<byte[]>("SELECT DATAFILE FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = @p1", card, (int)DocSendStt.DocShipped)));
		}

		/// <summary>The buyer's receive of a delivery handed to it again (its service receipt sent again) leaves nothing in the seller's incoming.</summary>
		[Fact]
		public void RepeatedServiceReceiptReachesNobody()
		{
			UseSpecOpServer();
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			CertSk sellerKey = AddSigningKey(seller, seller.FirmEDRPOU, DocSignState.Stamp);
			SendInvoice(seller, buyer, buyer.FirmEDRPOU, out CertSk buyerKey, true);
			IZMail mail = DMF.Config.DMFEnvironment.GetObject<IZMail>();
			ISpecOp specOp = DMF.Config.DMFEnvironment.GetObject<ISpecOp>();
			// the delivery as the buyer's receive keeps it, processed, then kept once more as the receive keeps a delivery handed again
			new SpecOpLikeHandler(buyer).Receive2(new SpecOpRcvParams { SpecOp = specOp, OrgCertSk = buyerKey }, RcvMethod.FromPartners);
			ZMailFile file = mail.GetMailMessages(RcvMethod.FromPartners, buyer.FirmEDRPOU, null).Single();
			string from = null;
			byte[] delivery = mail.GetMailMessage(file, buyer.FirmEDRPOU, null, ref from);
			new Mailer(buyer).ReceiveCorrespondence(new List<CertSk> { buyerKey }, true);
			specOp.SaveIncoming(file.Name, '0', RcvMethod.FromPartners, buyer.FirmEDRPOU, null, delivery);
			new Mailer(buyer).ReceiveCorrespondence(new List<CertSk> { buyerKey }, true);

			new Mailer(seller).ReceiveCorrespondence(new List<CertSk> { sellerKey }, true);
			Assert.Empty(mail.GetMailMessages(RcvMethod.FromPartners, seller.FirmEDRPOU, null));
		}

		/// <summary>A primary document as the server hands it out for exchange is read by the link import with its fields and values.</summary>
		[Fact]
		public void ExchangedDocumentIsImportedByLink()
		{
			Ctx ctx = AddOrg("Seller");
			long card = Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.Outgoing, "10");
			Db.Execute("UPDATE CARD SET DOCID = 'D-17' WHERE CODE = @p0", card);

			var import = new DocHrefImport();
			import.Import(ObjHelper.GetReps.ExportRTFDocument(card, ctx.IdUser).FileBody, null, null, null, null, null);
			Assert.Equal(new[] { "ACT", "D-17" }, new[] { import.Doc.Charcode, import.Doc.DocId });
		}

		/// <summary>The seller's out folder is the buyer's in folder, and the buyer's out folder the seller's in folder.</summary>
		private void ExchangeByFolders(Ctx seller, Ctx buyer)
		{
			string[] dirs = new[] { "sellerin", "xchg" }.Select(d => Directory.CreateDirectory(Path.Combine(Dir, d)).FullName).ToArray();
			Db.Execute("UPDATE MAILSERVERS SET USEFOLDERS = 1, FOLDERIN = @p1, FOLDEROUT = @p2 WHERE IDORG = @p0", seller.FirmCode, dirs[0], dirs[1]);
			Db.Execute("UPDATE MAILSERVERS SET USEFOLDERS = 1, FOLDERIN = @p1, FOLDEROUT = @p2 WHERE IDORG = @p0", buyer.FirmCode, dirs[1], dirs[0]);
		}

		/// <summary>The seller's signed invoice to the buyer (its buyer's tax number given), sent as NaklManagerShared.SendSingleNaklItem does once it is signed
		/// (sending it is licence-gated); gives its file name and the buyer's key.</summary>
		private string SendInvoice(Ctx seller, Ctx buyer, string buyerTin, out CertSk buyerKey, bool soEnabled = false)
		{
			AddSigner(seller, "1111111111", ZFormPartSubSys.PN);
			CertSk key = seller.KeysCache.Get(DocSignState.Director);
			buyerKey = AddSigningKey(buyer, buyer.FirmEDRPOU, DocSignState.Stamp);
			AddPartnerAddress(seller, buyer, "buyer@test");
			byte[] xml = Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><TIN>" + seller.FirmEDRPOU +
				"</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>16</C_DOC_VER></DECLARHEAD><DECLARBODY><HFILL>13122026</HFILL><HNUM>17</HNUM><HNAMESEL>Seller</HNAMESEL><HNAMEBUY>Buyer</HNAMEBUY>" +
				"<HTINSEL>" + seller.FirmEDRPOU + "</HTINSEL><HTINBUY>" + buyer.FirmEDRPOU + "</HTINBUY><HKBUY>" + buyerTin + "</HKBUY><R04G11>1200.00</R04G11></DECLARBODY></DECLAR>");
			Assert.Equal(0, SignHelper.MakeSignWithTSP(seller, xml, out byte[] signed, key.Sk, null, key.Cert, "pwd", false, ZFormPart.DOCSS, true, false, 0, SubSystems.Invoice));
			string name = seller.FirmEDRPOU + "J1201016.XML";
			long invoice = ObjHelper.GetReps.ImportXMLDoc(name, xml, seller.FirmCode, true, false, null, seller.IdUser).pImpFilesCardCode;
			byte[] block = new NaklManagerShared(seller).CreateEDIContainer(invoice, new NaklPacketData { DocSignData = signed }, false, false);
			// What NaklManagerShared.SendSingleNaklItem does once the invoice is signed (sending it is licence-gated).
			Mailer.SendBlockResultList sent = new Mailer(seller).SendBlock(new SendParams(new Mailer.SendBlockRecipientList { new Mailer.SendBlockRecipient(name, block, buyer.FirmEDRPOU) { CardCode = invoice } },
				MailAddrType.TaxNetForPartner) { RcvId = buyer.FirmEDRPOU, SoEnabled = soEnabled, AddHdr = new MailHeader { HdrKvtDocType = MailHeader.KvtDocType.NakladnaKUPK }, HideMsgBoxes = true });
			Assert.Equal(Mailer.SendResult.SendOk, sent[name]);
			return name;
		}
	}
}
