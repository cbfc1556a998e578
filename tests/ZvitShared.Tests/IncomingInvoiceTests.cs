using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J17/J20: a counterparty's tax invoice sent by its Mailer is received through the buyer's filter chain as an incoming card.
	/// </summary>
	public class IncomingInvoiceTests : DatabaseTest
	{
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void CounterpartysInvoiceIsReceivedAsIncomingCard(bool byFolders)
		{
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			if (byFolders)
			{
				// the seller's out folder is the buyer's in folder
				string[] dirs = new[] { "sellerin", "xchg", "buyerout" }.Select(d => Directory.CreateDirectory(Path.Combine(Dir, d)).FullName).ToArray();
				Db.Execute("UPDATE MAILSERVERS SET USEFOLDERS = 1, FOLDERIN = @p1, FOLDEROUT = @p2 WHERE IDORG = @p0", seller.FirmCode, dirs[0], dirs[1]);
				Db.Execute("UPDATE MAILSERVERS SET USEFOLDERS = 1, FOLDERIN = @p1, FOLDEROUT = @p2 WHERE IDORG = @p0", buyer.FirmCode, dirs[1], dirs[2]);
			}
			else
				UseSpecOpServer();
			AddSigner(seller, "1111111111", ZFormPartSubSys.PN);
			CertSk key = seller.KeysCache.Get(DocSignState.Director);
			CertSk buyerKey = AddSigningKey(buyer, buyer.FirmEDRPOU, DocSignState.Stamp);
			AddPartnerAddress(seller, buyer, "buyer@test");
			byte[] xml = Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><TIN>" + seller.FirmEDRPOU +
				"</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>16</C_DOC_VER></DECLARHEAD><DECLARBODY><HFILL>13122026</HFILL><HNUM>17</HNUM><HNAMESEL>Seller</HNAMESEL><HNAMEBUY>Buyer</HNAMEBUY>" +
				"<HTINSEL>" + seller.FirmEDRPOU + "</HTINSEL><HTINBUY>" + buyer.FirmEDRPOU + "</HTINBUY><R04G11>1200.00</R04G11></DECLARBODY></DECLAR>");
			Assert.Equal(0, SignHelper.MakeSignWithTSP(seller, xml, out byte[] signed, key.Sk, null, key.Cert, "pwd", false, ZFormPart.DOCSS, true, false, 0, SubSystems.Invoice));
			string name = seller.FirmEDRPOU + "J1201016.XML";
			long invoice = ObjHelper.GetReps.ImportXMLDoc(name, xml, seller.FirmCode, true, false, null, seller.IdUser).pImpFilesCardCode;
			byte[] block = new NaklManagerShared(seller).CreateEDIContainer(invoice, new NaklPacketData { DocSignData = signed }, false, false);
			// What NaklManagerShared.SendSingleNaklItem does once the invoice is signed (sending it is licence-gated).
			Mailer.SendBlockResultList sent = new Mailer(seller).SendBlock(new SendParams(new Mailer.SendBlockRecipientList { new Mailer.SendBlockRecipient(name, block, buyer.FirmEDRPOU) { CardCode = invoice } },
				MailAddrType.TaxNetForPartner) { RcvId = buyer.FirmEDRPOU, SoEnabled = !byFolders, AddHdr = new MailHeader { HdrKvtDocType = MailHeader.KvtDocType.NakladnaKUPK }, HideMsgBoxes = true });
			Assert.Equal(Mailer.SendResult.SendOk, sent[name]);
			MailRcvPrt prt = new Mailer(buyer).ReceiveCorrespondence(new List<CertSk> { buyerKey }, true);

			var oper = ObjHelper.GetReps.GetCardJournalByCode(prt.Items.First().OpId)[0];
			Assert.Equal(name, oper.FILENAME);
			long card = oper.CARDCODE;
			NaklMainTableItem item = ObjHelper.GetNakl.GetMainTableDataList(new List<long> { card }).Single();
			Assert.Equal(new object[] { buyer.FirmEDRPOU, seller.FirmEDRPOU, NaklMoveType.Incoming }, new object[] { item.FirmEdrpou, item.PartnerEdrpou, item.NaklType });
		}

		/// <summary>J20: the tax service's final receipt accepting a sent invoice marks the invoice registered.</summary>
		[Fact]
		public void TaxServiceReceiptMarksSentInvoiceRegistered()
		{
			Ctx ctx = AddOrg("Seller");
			string sent = ctx.FirmEDRPOU + "J1201016.XML";
			long card = AddSentCard(ctx, "J1201016", sent);
			var header = new MailHeader { HdrStType = MailHeader.StType.GOVQuery };
			header.SetValue(MailHeader.HeaderKeys.GovAttachmentFN, "26500" + ctx.FirmEDRPOU + "0J1201016100000001711220262650.XML");
			header.SetValue(MailHeader.HeaderKeys.DPAAttachmentFN, sent);
			header.SetValue(MailHeader.HeaderKeys.Dpa_Value, "2");
			header.SetValue(MailHeader.HeaderKeys.TypeKvtFin, "1");
			header.SetValue(MailHeader.HeaderKeys.DocRNN, "9012345");
			header.SetValue(MailHeader.HeaderKeys.SrcName, ctx.FirmEDRPOU);
			byte[] receipt = Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><C_DOC>J14</C_DOC><C_DOC_SUB>057</C_DOC_SUB></DECLARHEAD>" +
				"<DECLARBODY><HDATE>13122026</HDATE><HTIME>10:15:00</HTIME><HNUMREG>9012345</HNUMREG><M0100>1</M0100></DECLARBODY></DECLAR>");
			var filters = new IncomingMailFilters(ctx);
			var prt = new MailRcvPrt();
			filters.BeginProcess(prt);

			Assert.Equal(0, filters.ProcessMessage(null, "J1201016.KVT", ExchangeMsgWay.Postamt, header, receipt, receipt, prt, Transport(ctx), null));
			Assert.Equal(NaklStatus.SENDED, ObjHelper.GetNakl.GetNaklSendDPAStatus(card));
		}
	}
}
